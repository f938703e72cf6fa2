/*
 * Hosts a schedule control for the records of a list tab. The schedule sits above a toolbar, whose
 * buttons switch between day, week and month views; the last view chosen is kept in preferences
 * and restored on the next build. Reload turns each record into an appointment that keeps its
 * record in RecurrenceId, so taps can lead back to it. Depending on the table definition, a tap
 * opens the record through the parent tab or lays a summary popup over the calendar inside the
 * shared frame. Cleanup disposes the inner control, whose Reset closes any popup and detaches
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Common;
using Global;
using Com.Syncfusion.Schedule;
using Com.Syncfusion.Schedule.Enums;
using Java.Text;
using Java.Util;
using static UI.MenuItem;
using DateFormat = Java.Text.DateFormat;

namespace Controls
{
	public class CalendarView : ControlBase
	{
		Listview.Tab TabParent;

		bool ExcludeWeekends;
		/// <summary>
		/// Outer frame holding the calendar layout; the summary popup is added to it later and sits
		/// on top of the calendar and toolbar.
		/// </summary>
		FrameLayout CalendarFrame;
		LinearLayout CalendarViewLayout;

		CalendarCtrl Calendar;
		Toolbar Tools;

		public CalendarView (Listview.Tab parent, string label, UI.MenuItem[] tool_items) : base(parent.Context, new StaticControlData())
		{
			TabParent = parent;
			var tableDef = TabParent.TabDef.Table;
			IsStretchable = true;
			NoAutoLabelWidth = true;
			Orientation = Orientation.Vertical;
			DontInterceptTouch = true;
			CalendarFrame = new FrameLayout(parent.Context);
			CalendarFrame.SetMeasureAllChildren(false);
			AddView(CalendarFrame, LayoutParams.MatchParent, LayoutParams.MatchParent);

			CalendarViewLayout = new LinearLayout(parent.Context);
			CalendarViewLayout.Orientation = Orientation.Vertical;
			ShapeDrawable background = new ShapeDrawable(new RectShape());
			background.Paint.Color = Constants.TableBackground;
			background.Paint.SetStyle(Paint.Style.Fill);
			ShapeDrawable border = new ShapeDrawable(new RectShape());
			border.Paint.Color = Constants.TableBorder;
			border.Paint.SetStyle(Paint.Style.Stroke);
			border.Paint.StrokeWidth = 2;
			// Fill and stroke layers are stacked so the 2-pixel border draws over the table
			// background, and the 2-pixel padding keeps children from covering the border.
			CalendarViewLayout.Background = new LayerDrawable(new Drawable[] { background, border });
			CalendarViewLayout.SetPadding(2, 2, 2, 2);
			var toolItems = new List<UI.MenuItem>();
			// The indices 0, 1 and 2 passed here are the same values ChangeCalendarType switches
			// on and stores in preferences.
			toolItems.Add(new UI.MenuItem("Day", Resource.Drawable.mat_calendarview, (s, e) => { ChangeCalendarType(0); }));
			toolItems.Add(new UI.MenuItem("Week", Resource.Drawable.mat_calendarviewweek, (s, e) => { ChangeCalendarType(1); }));
			toolItems.Add(new UI.MenuItem("Month", Resource.Drawable.mat_calendarviewmonth, (s, e) => { ChangeCalendarType(2); }));
			// Caller-supplied items go after the three view buttons, so those always come first on
			// the toolbar.
			if (tool_items != null && tool_items.Length > 0)
			{
				toolItems.AddRange(tool_items);
			}
			Tools = new Toolbar(parent.Context, toolItems.ToArray(), Constants.MediumIconSize);
			Calendar = new CalendarCtrl(tableDef, this);
			// A zero-based height with weight 1 lets the schedule take whatever height the
			// fixed-height toolbar below leaves.
			var calParams = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			calParams.Weight = 1;
			CalendarViewLayout.AddView(Calendar, calParams);
			calParams = new LinearLayout.LayoutParams(LayoutParams.MatchParent, Tools.MinimumHeight);
			CalendarViewLayout.AddView(Tools, calParams);
			// Must be set before ChangeCalendarType runs on the next line, since the week choice
			// reads it.
			ExcludeWeekends = tableDef.ExcludeWeekends;
			// Restores the last view used, defaulting to day view (0) when nothing is stored.
			ChangeCalendarType(Preferences.Int("Calendar", "LastUsedView", 0));
			CalendarFrame.AddView(CalendarViewLayout);
		}


		/// <summary>
		/// Maps 0 to day, 1 to week and 2 to month; when weekends are excluded, 1 selects the
		/// work-week view. Any other value leaves the view as it is but is still saved.
		/// </summary>
		void ChangeCalendarType(int selectedCalendarView)
		{
			switch (selectedCalendarView)
			{
				case 0:
					Calendar.ScheduleView = ScheduleView.DayView;
					break;
				case 1:
					if (ExcludeWeekends)
					{
						Calendar.ScheduleView = ScheduleView.WorkWeekView;
					}
					else
					{
						Calendar.ScheduleView = ScheduleView.WeekView;
					}
					break;
				case 2:
					Calendar.ScheduleView = ScheduleView.MonthView;
					break;
			}
			// Saved as a string and read back with Preferences.Int in the constructor, and saved
			// right away so the choice outlives this view.
			Preferences.Set("Calendar", "LastUsedView", selectedCalendarView.ToString());
			Preferences.Instance.Save();
		}


		public override void Cleanup ()
		{
			// Disposing the control runs its Reset, which closes any open popup and detaches its
			// handlers.
			if (Calendar != null)
			{
				Calendar.Dispose();
				Calendar = null;
			}
			Tools = null;
			base.Cleanup ();
		}

		protected override int SuggestedMinimumHeight
		{
			get
			{
				// A floor of 100 pixels for the schedule plus padding and label; with 8 pixels of
				// padding top and bottom and a 40-pixel label, the result is 156.
				int result = 100 + PaddingTop + PaddingBottom;
				if (Label != null) result += Label.MeasuredHeight;
				return result;
			}
		}

		public void Reload (Cache.Recordset data)
		{
			// Does nothing once Cleanup has released the control.
			if (Calendar != null) Calendar.Reload (data);
		}

		/// <summary>
		/// Schedule control that builds its appointments from records and routes taps, double taps
		/// and long presses to the actions set in the table definition.
		/// </summary>
		public class CalendarCtrl : SfSchedule
		{
			Cache.Field StartDateField { get; set; }
			Cache.Field EndDateField { get; set; }
			string SubjectField { get; set; }
			Cache.Field LocationField { get; set; }
			string NotesField { get; set; }

			Listview.LScript.enumAppointmentActions AppointmentSingleTapAction { get; set; }
			Listview.LScript.enumAppointmentActions AppointmentDoubleTapAction { get; set; }
			Listview.LScript.enumAppointmentActions AppointmentLongPressAction { get; set; }

			/// <summary>
			/// Appointments built by the last Reload; inline month views store their index here as
			/// a tag, so those indices refer to this list until the next Reload rebuilds it.
			/// </summary>
			List<ScheduleAppointment> AppointmentRecords = new List<ScheduleAppointment>();
			Object dataLock = new Object();

			CalendarView ParentView;
			/// <summary>
			/// The open summary popup, or null; ShowAppointment only builds one while this is null,
			/// so at most one is shown.
			/// </summary>
			View appointmentView;
			/// <summary>
			/// Record the open popup refers to, used by its Open Record button.
			/// </summary>
			Cache.Record currentRecord;

			SimpleDateFormat timeFormatter_withoutDay = new SimpleDateFormat("h:mm a");
			SimpleDateFormat timeFormatter_withDay = new SimpleDateFormat("EEE h:mm a");

			public CalendarCtrl (Listview.LScript.TableDef tableDef, CalendarView parent) : base(parent.Context)
			{
				ParentView = parent;
				StartDateField = tableDef.StartDateField;
				EndDateField = tableDef.EndDateField;
				SubjectField = tableDef.SubjectField;
				LocationField = tableDef.LocationField;
				NotesField = tableDef.NotesField;
				CellTapped += Schedule_CellTapped;
				CellDoubleTapped += Schedule_CellDoubleTapped;
				CellLongPressed += Schedule_CellLongPressed;
				AppointmentLoaded += Schedule_AppointmentLoaded;
				MonthViewSettings.ShowAppointmentsInline = true;
				MonthInlineAppointmentTapped += Schedule_MonthInlineAppointmentTapped;
				MonthInlineAppointmentLoaded += Schedule_MonthInlineAppointmentLoaded;
				// "Agenda" shows the month's appointments in an agenda list; any other style draws
				// them inline within the month cells.
				if (tableDef.MonthAppointmentDisplayStyle.Equals("Agenda"))
				{
					MonthViewSettings.ShowAppointmentsInline = false;
					MonthViewSettings.ShowAgendaView = true;
				}
				else
				{
					MonthViewSettings.ShowAppointmentsInline = true;
					MonthViewSettings.ShowAgendaView = false;
				}
				// The same work hours are copied into day, week and work-week settings, so all
				// three views agree.
				DayViewSettings dayViewSettings = new DayViewSettings();
				dayViewSettings.WorkStartHour = tableDef.WorkStartHour;
				dayViewSettings.WorkEndHour = tableDef.WorkEndHour;
				DayViewSettings = dayViewSettings;

				WeekViewSettings weekViewSettings = new WeekViewSettings();
				weekViewSettings.WorkStartHour = tableDef.WorkStartHour;
				weekViewSettings.WorkEndHour = tableDef.WorkEndHour;
				WeekViewSettings = weekViewSettings;

				WorkWeekViewSettings workWeekViewSettings = new WorkWeekViewSettings();
				workWeekViewSettings.WorkStartHour = tableDef.WorkStartHour;
				workWeekViewSettings.WorkEndHour = tableDef.WorkEndHour;
				WorkWeekViewSettings = workWeekViewSettings;

				AppointmentSingleTapAction = tableDef.AppointmentSingleTapAction;
				AppointmentDoubleTapAction = tableDef.AppointmentDoubleTapAction;
				AppointmentLongPressAction = tableDef.AppointmentLongPressAction;

				EnableNavigation = true;
			}

			#region Events

			private void Schedule_CellTapped (object sender, CellTappedEventArgs e)
			{
				// A tap on an empty cell has no appointment and does nothing.
				if (e.ScheduleAppointment != null)
				{
					switch (AppointmentSingleTapAction)
					{
						case Listview.LScript.enumAppointmentActions.ShowRecord:
							ShowRecord(e.ScheduleAppointment);
							break;
						case Listview.LScript.enumAppointmentActions.ShowSummary:
							ShowAppointment (e.ScheduleAppointment);
							break;
					}
				}
			}

			private void Schedule_CellDoubleTapped(object sender, CellTappedEventArgs e)
			{
				// No null check here: ShowRecord and ShowAppointment both ignore a null
				// appointment.
				switch (AppointmentDoubleTapAction)
				{
					case Listview.LScript.enumAppointmentActions.ShowRecord:
						ShowRecord(e.ScheduleAppointment);
						break;
					case Listview.LScript.enumAppointmentActions.ShowSummary:
						ShowAppointment(e.ScheduleAppointment);
						break;
				}
			}

			private void Schedule_CellLongPressed(object sender, CellTappedEventArgs e)
			{
				switch (AppointmentLongPressAction)
				{
					case Listview.LScript.enumAppointmentActions.ShowRecord:
						ShowRecord(e.ScheduleAppointment);
						break;
					case Listview.LScript.enumAppointmentActions.ShowSummary:
						ShowAppointment(e.ScheduleAppointment);
						break;
				}
			}

			private void Schedule_AppointmentLoaded(object sender, AppointmentLoadedEventArgs e) 
			{ 
				if (e.Appointment != null)
				{
					// Without an end date field, each appointment is given zero length, ending at
					// its start.
					if (EndDateField == null)
					{
						e.Appointment.EndTime = e.Appointment.StartTime;
					}
				}
			}

			private View CreateInlineView (ScheduleAppointment appt)
			{
				// Finds the entry in AppointmentRecords equal to the loaded appointment, whose
				// index becomes the view's tag for the touch handler.
				var record = AppointmentRecords.Find(obj => obj.Equals(appt));

				var context = ParentView.Context;
				// A view of its own: the summary popup's field stays free, so a tap can still open one.
				var appointmentView = LayoutInflater.From(context).Inflate(Resource.Layout.calendarview_inline_item, ParentView, false);
				appointmentView.Tag = AppointmentRecords.IndexOf(record);

				// Times get a weekday prefix when their day of month differs from the selected
				// date's, for instance "Mon 9:00 AM" against a plain "9:00 AM".
				int todayOfMonth = SelectedDate.Get(CalendarField.DayOfMonth);

				var startTimeTextView = (TextView)appointmentView.FindViewById(Resource.Id.StartTime);
				startTimeTextView.SetTextColor(Setup.Instance.NavBarForegroundColor);
				if (appt.StartTime.Get (CalendarField.DayOfMonth) != todayOfMonth)
				{
					startTimeTextView.Text = timeFormatter_withDay.Format(appt.StartTime.Time);
				}
				else
				{
					startTimeTextView.Text = timeFormatter_withoutDay.Format(appt.StartTime.Time);
				}

				var endTimeTextView = (TextView)appointmentView.FindViewById(Resource.Id.RecordEndTime);
				endTimeTextView.SetTextColor(Setup.Instance.NavBarForegroundColor);
				if (appt.EndTime.Get (CalendarField.DayOfMonth) != todayOfMonth)
				{
					endTimeTextView.Text = timeFormatter_withDay.Format(appt.EndTime.Time);
				}
				else
				{
					endTimeTextView.Text = timeFormatter_withoutDay.Format(appt.EndTime.Time);
				}

				var summaryTitleTextView = (TextView)appointmentView.FindViewById(Resource.Id.SummaryTitle);
				summaryTitleTextView.SetTextColor(Setup.Instance.NavBarForegroundColor);
				summaryTitleTextView.Text = appt.Subject;

				var notesTextView = (TextView)appointmentView.FindViewById(Resource.Id.Notes);
				notesTextView.SetTextColor(Setup.Instance.NavBarForegroundColor);
				// A null note shows as empty text.
				notesTextView.Text = appt.Notes != null ? appt.Notes : "";

				appointmentView.Touch += OnInlineAppointmentTouch;
				return appointmentView;
			}
	
			private void Schedule_MonthInlineAppointmentLoaded(object sender, MonthInlineAppointmentLoadedEventArgs e)
			{
				if (e.Appointment != null)
				{
					if (EndDateField == null)
					{
						e.Appointment.EndTime = e.Appointment.StartTime;
					}
					// Replaces the schedule's default inline drawing with the custom row.
					e.View = CreateInlineView (e.Appointment); 
				}
			}

			private void Schedule_MonthInlineAppointmentTapped(object sender, MonthInlineAppointmentTappedEventArgs e)
			{
				if (e.ScheduleAppointment != null) ShowAppointment (e.ScheduleAppointment);
			}
			#endregion

			#region Lifecycle
			/// <summary>
			/// Reset runs only on an explicit dispose, before the base releases the control.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					Reset();
				}
				base.Dispose(disposing);
			}
			#endregion

			#region Appointment Handling

			/// <summary>
			/// On finger up the tag picks the appointment and its record is opened; other touch
			/// events go to the schedule so scrolling still works. The cast expects the inflated
			/// row's root to be a RelativeLayout.
			/// </summary>
			private void OnInlineAppointmentTouch(object sender, View.TouchEventArgs e)
			{
				if (e.Event.Action == MotionEventActions.Up)
				{
					var taggedId = (int)((RelativeLayout)sender).Tag;
					var appt = AppointmentRecords.GetRange(taggedId, 1)[0];
					if (appt != null && appt.RecurrenceId != null && appt.RecurrenceId is Cache.Record)
					{
						ShowRecord(appt.RecurrenceId as Cache.Record);
					}
				}
				else
				{
					OnTouchEvent(e.Event);
				}
			}


			/// <summary>
			/// Lifting a finger anywhere on the popup closes it; other events still reach the
			/// schedule underneath.
			/// </summary>
			private void OnAppointmentTouch(object sender, View.TouchEventArgs e)
			{
				if (e.Event.Action == MotionEventActions.Up)
				{
					// dismiss dialog
					HideAppointment();
				}
				else
				{
					OnTouchEvent(e.Event);
				}
			}

			/// <summary>
			/// Inflates the summary popup into the appointmentView field and fills it;
			/// ShowAppointment adds it to the frame afterwards.
			/// </summary>
			private void populateAppointmentView(ScheduleAppointment appt)
			{
				SimpleDateFormat dayFormatter = new SimpleDateFormat("MMMM d, yyyy");
				SimpleDateFormat timeFormatter = new SimpleDateFormat("h:mm a");

				var context = ParentView.Context;
				appointmentView = LayoutInflater.From(context).Inflate(Resource.Layout.calendarview_appointment, ParentView, false);

				// Setup subviews
				if (appt != null && appt.RecurrenceId != null && appt.RecurrenceId is Cache.Record)
				{
					currentRecord = appt.RecurrenceId as Cache.Record;
				}

				var subjectTextView = (TextView)appointmentView.FindViewById(Resource.Id.appt_subject);
				subjectTextView.SetBackgroundColor(Setup.Color.LanlavoBlue);
				subjectTextView.SetTextColor(Color.White);
				subjectTextView.Text = appt.Subject;

				var dayTextView = (TextView)appointmentView.FindViewById(Resource.Id.appt_day);
				String s = dayFormatter.Format(appt.StartTime.Time);
				dayTextView.Text = s;

				var timeTextView = (TextView)appointmentView.FindViewById(Resource.Id.appt_time);
				s = timeFormatter.Format(appt.StartTime.Time);
				// The end time is shown only when an end date field exists; otherwise the range
				// would be start to start.
				if (EndDateField != null) s += " - " + timeFormatter.Format(appt.EndTime.Time);
				timeTextView.Text = s;

				if (appt.Location != null)
				{
					var locationTextView = (TextView)appointmentView.FindViewById(Resource.Id.appt_location);
					s = appt.Location;
					locationTextView.Text = s;
				}
				else
				{
					((TableRow)appointmentView.FindViewById(Resource.Id.TableRow02)).Visibility = ViewStates.Gone;
				}

				if (appt.Notes != null)
				{
					var notesTextView = (TextView)appointmentView.FindViewById(Resource.Id.appt_notes);
					s = appt.Notes;
					notesTextView.Text = s;
				}
				else
				{
					((TableRow)appointmentView.FindViewById(Resource.Id.TableRow04)).Visibility = ViewStates.Gone;
				}

				var openRecordButton = appointmentView.FindViewById(Resource.Id.btn_openRecord);
				// Event Handlers for Open Record button
				openRecordButton.Click += delegate
				{
					ShowCurrentRecord();
				};
				openRecordButton.Click += delegate
				{
					HideAppointment();
				};
				appointmentView.Touch += OnAppointmentTouch;
			}

			private void ShowRecord (ScheduleAppointment appointment)
			{
				// RecurrenceId holds the source record set by Reload; anything else is ignored.
				if (appointment != null && appointment.RecurrenceId != null && appointment.RecurrenceId is Cache.Record)
				{
					currentRecord = appointment.RecurrenceId as Cache.Record;
					ShowCurrentRecord();
				}
			}


			private void ShowRecord (Cache.Record record)
			{
				if (record != null)
				{
					// The parent tab opens the record; a null record is skipped.
					ParentView.TabParent.ShowRecord(record);
				}
			}

			private void ShowCurrentRecord()
			{
				if (currentRecord != null)
				{
					// Passes the result of GetRecord on; ShowRecord ignores it if null.
					ShowRecord(currentRecord.GetRecord());
				}
			}

			private void ShowAppointment(ScheduleAppointment appointment)
			{
				if (appointment != null && appointmentView == null)
				{
					populateAppointmentView(appointment);
					var calParams = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
					calParams.Weight = 1;
					// Added to the frame after the calendar layout, so it covers the calendar
					// until HideAppointment removes it.
					ParentView.CalendarFrame.AddView(appointmentView, calParams);
				}
			}

			private void HideAppointment()
			{
				if (appointmentView != null)
				{
					ParentView.CalendarFrame.RemoveView(appointmentView);
					// The touch handler is detached before the view is disposed and the field
					// cleared, so a later ShowAppointment can build a new popup.
					appointmentView.Touch -= OnAppointmentTouch;
					appointmentView.Dispose();
					appointmentView = null;
				}
			}
			#endregion

			/// <summary>
			/// Converts the specified object to a Calendar
			/// </summary>
			/// <param name="obj">date both as ticks and string</param>
			Calendar ConvertToDate(Object obj)
			{
				//working around the swallow-and-hide  "Required key not available" exception
				//in SfSchedule
				Calendar cal = Java.Util.Calendar.Instance;
				DateTime dt;
				Int64 ticks;

				// An int is read as Unix seconds; the final TimeInMillis multiplies by 1000, so
				// 86400 becomes 86,400,000 ms.
				if (obj is int)
				{
					ticks = Convert.ToInt64(obj);
					dt = DateTimeOffset.FromUnixTimeSeconds((int)obj).UtcDateTime.ToLocalTime();
					cal.Set(CalendarField.Year, dt.Year);
					cal.Set(CalendarField.Month, dt.Month);
					cal.Set(CalendarField.DayOfMonth, dt.Day);
					cal.Set(CalendarField.Hour, dt.Hour);
					cal.Set(CalendarField.Minute, dt.Minute);
					cal.Set(CalendarField.Second, dt.Second);
					cal.TimeInMillis = ticks * 1000;
				}
				else if (obj is Calendar)
				{
					// Another Calendar is copied by instant, so the result is a separate object.
					cal.TimeInMillis = ((Calendar)obj).TimeInMillis;
				}
				else if (DateTime.TryParse(obj.ToString(), out dt))
				{
					ticks = new DateTimeOffset(dt).ToUnixTimeSeconds();
					cal.TimeInMillis = ticks * 1000;
				}
				return cal;
			}

			public void Reload(Cache.Recordset data)
			{
				Object startDate, endDate;
				string subject = "";
				string location = "";
				string notes = "";
				Calendar startDateValue = Java.Util.Calendar.Instance;
				Calendar endDateValue;

				//track potential "swallow-and-hide" errors until the ItemsSource is reset again.  
				//If any errors occurred, this will display them in a message box.
				var exceptions = new List<String>();

				// The list is cleared, refilled and set as ItemsSource under one lock, so two
				// reloads never mix their appointments.
				lock (dataLock)
				{
					AppointmentRecords.Clear();

					foreach (Cache.Record record in data)
					{
						try
						{
							startDate = record.Get(StartDateField);
							ScheduleAppointment appt = null;
							// Records with no start date get no appointment and are skipped.
							if (startDate != null)
							{
								appt = new ScheduleAppointment();
								// The record rides along in RecurrenceId so tap handlers can find
								// it again.
								appt.RecurrenceId = record;
								appt.MinHeight = 30;
								startDateValue = ConvertToDate(startDate);
								appt.StartTime = startDateValue;
							}

							if (appt != null)
							{
								endDate = null;
								if (EndDateField != null)
								{
									endDate = record.Get(EndDateField);
									if (endDate != null)
									{
										endDateValue = ConvertToDate(endDate);
										appt.EndTime = endDateValue;
									}
								}
								// Covers both a missing end date field and a null end value: the
								// appointment ends where it starts.
								if (endDate == null)
								{
									appt.EndTime = startDateValue;
								}

								if (SubjectField != null)
								{
									// Subject and notes use the text InsertValues returns for the
									// configured field, while location is read straight from its
									// field and cast to string.
									subject = record.InsertValues(SubjectField, true);
									if (subject != null)
									{
										appt.Subject = subject;
									}
								}
								if (LocationField != null)
								{
									location = (string)record.Get(LocationField);
									if (location != null)
									{
										appt.Location = location;
									}
								}
								if (NotesField != null)
								{
									notes = record.InsertValues(NotesField, true);
									if (notes != null)
									{
										appt.Notes = notes;
									}
								}
								// Every appointment is drawn in the same blue.
								appt.Color = (int)Color.Blue;
								AppointmentRecords.Add(appt);
							}
						}
						catch (Exception e)
						{
							// A failing record is noted and skipped so the rest still load; all
							// failures are then shown together in one message box.
							exceptions.Add(string.Format("Error adding record: {0} - {1}", 
							                             record.Key, e.GetMessage()));
						}
					}

					//Error detection / reporting
					if (exceptions.Count > 0)
					{
						UI.MessageBox.Show(string.Join("\n", exceptions.ToArray()));
					}

					ItemsSource = AppointmentRecords;
				}
			}

			public void Reset()
			{
				// Closes any popup first, while ParentView is still set, since HideAppointment
				// removes the popup from the parent's frame.
				HideAppointment();
				ParentView = null;
				StartDateField = null;
				EndDateField = null;
				SubjectField = null;
				LocationField = null;
				NotesField = null;
				currentRecord = null;
				CellDoubleTapped -= Schedule_CellDoubleTapped;
				CellLongPressed -= Schedule_CellLongPressed;
				AppointmentLoaded -= Schedule_AppointmentLoaded;
				MonthInlineAppointmentLoaded -= Schedule_MonthInlineAppointmentLoaded;
				MonthInlineAppointmentTapped -= Schedule_MonthInlineAppointmentTapped;
			}
		}
	}
}
