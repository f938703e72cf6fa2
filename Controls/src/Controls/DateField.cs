/*
 * DateField is a form field that edits one integer value as a date, a time, a date and time
 * together, or a duration, and each mode uses its own tappable text control. The constructor loads
 * the value into TimeValue and then builds just one child control. That control opens a picker
 * dialog. Its result comes back through SetTime, which stores the value in FieldData right away
 * and then reloads whichever control exists so its text matches. The Julian flag picks which pair
 * of DateTimeUtilities conversions turns the integer into a DateTime and back, while DisplayValue
 * formats the stored value for read-only display.
 */
using System;
using UI;
using Common;
using Lanlavo;
using Locale = Lanlavo.Locale;
using Android.Content;
using Android.Widget;
using Android.App;
using Android.Views;
using Android.Text;
using Android.Graphics;
using static Recview.RScript;

namespace Controls
{
    /// <summary>
    /// Nested controls reach the private TimeValue and DateData through their _Parent reference, so
    /// all edits go through this one instance.
    /// </summary>
    public class DateField : FieldBase
    {
        /// <summary>
        /// Kept as the concrete Date so the duration helpers, DateFilter, Script and ShowDuration
        /// are in reach; the value itself is still read and written through the base FieldData.
        /// </summary>
        private Date DateData = null;
        /// <summary>
        /// Working value: a Unix or Julian time, or a duration in seconds plus GetDurationBase.
        /// Zero means unset, and every Reload shows zero as empty text.
        /// </summary>
        private int TimeValue = 0;
		/// <summary>
		/// Chooses ConvertToJulian/ConvertFromJulian rather than the Unix time conversions in
		/// SetTime, GetTime and DisplayValue.
		/// </summary>
		private bool Julian = false;

        /// <summary>
        /// Full-width row that holds whichever single child control the constructor creates.
        /// </summary>
        private LinearContainer Container = null;

        // NOTE: Using separate date and time controls gives us nice validation
        //       on the filter masks, but the components can show very oddly if
        //       there is limited horizontal space. So we have separate buttons
        //       which can be used, or we can use a single combined time component
        //       when both are displayed.
        private DateTimeControl DateCtrl = null;
        /// <summary>
        /// Time-only control; the same DateTimeControl class as DateCtrl, built with IsDate false.
        /// </summary>
        private DateTimeControl TimeCtrl = null;
        /// <summary>
        /// Used when date and time are both shown, and also when neither is, because the
        /// constructor's final else catches both cases.
        /// </summary>
        private CustomDateTimeControl DateTimeCtrl = null;

        // NOTE: DurationControl has its own internal representation rather than
        //       just using TimeValue, which is used to derive the duration
        private DurationControl DurationCtrl = null;

        /// <summary>
        /// GetFromData runs before any child exists, so here it only fills TimeValue. Each child
        /// constructor then calls Reload, which reads that value, so the load must come first.
        /// </summary>
        public DateField(Context context, Date data, bool show_date, bool show_time, bool julian = false)
            : base(context, data)
        {
            this.DateData = data;
            this.Julian = julian;

            // load value
            GetFromData();

            // create container
            Container = new LinearContainer(context);
            LinearLayout.LayoutParams cp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            this.AddView(Container, cp);

            // ShowDuration wins over show_date and show_time; both flags are ignored in duration
            // mode.
            if (DateData.ShowDuration)
            {
                DurationCtrl = new DurationControl(context, this);
                cp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                cp.Weight = 1;
                Container.AddView(DurationCtrl, cp);
            }
            else if (show_date && !show_time)
            {
                // show_date is true in this branch, so the control gets IsDate true and opens a
                // date picker.
                DateCtrl = new DateTimeControl(context, this, show_date);
                cp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                if( !show_time )
                    cp.Weight = 1;
                Container.AddView(DateCtrl, cp);
            }
            else if (show_time && !show_date)
            {
                // show_date is false in this branch, so the control gets IsDate false and opens a
                // time picker.
                TimeCtrl = new DateTimeControl(context, this, show_date);
                cp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                cp.Weight = 1;
                if (show_date)
                {
                    cp.LeftMargin = 8;
                }
                Container.AddView(TimeCtrl, cp);
            }
            else
            {
				// For example, show_date false with show_time false lands here and gets the
				// combined date-and-time control.
				DateTimeCtrl = new CustomDateTimeControl(context, this);
                cp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                cp.Weight = 1;
				Container.AddView(DateTimeCtrl, cp);
            }
            // Applies the field's current enabled state to the newly built child.
            SetEnabled(IsEnabled);
        }

        /// <summary>
        /// Only one of the four controls is ever non-null, so this sets just the one that exists.
        /// </summary>
        public override void SetEnabled(bool enabled)
        {
            if (DateCtrl != null)
            {
                DateCtrl.Enabled = enabled;
            }
            if (TimeCtrl != null)
            {
                TimeCtrl.Enabled = enabled;
            }
            if (DateTimeCtrl != null)
            {
                DateTimeCtrl.Enabled = enabled;
            }
            if (DurationCtrl != null)
            {
                DurationCtrl.Enabled = enabled;
            }
        }

        /// <summary>
        /// Copies the stored value into TimeValue, then refreshes the child's text. It is safe
        /// before the controls exist because each is null-checked.
        /// </summary>
        public override void GetFromData()
        {
            TimeValue = FieldData.Int();
            if (DateCtrl != null)
            {
                DateCtrl.Reload();
            }
            if (TimeCtrl != null)
            {
                TimeCtrl.Reload();
            }
            if (DateTimeCtrl != null)
            {
                DateTimeCtrl.Reload();
            }
            if (DurationCtrl != null)
            {
                DurationCtrl.Reload();
            }
        }
        /// <summary>
        /// Uses the same mode order as the constructor: duration, date only, time only, then
        /// combined.
        /// </summary>
        public override string DisplayValue()
        {
            // Reads the stored value and not TimeValue, so unsaved edits are not shown.
            int time = FieldData.Int();
            // Converted up front for every mode, though the duration branch only formats the raw
            // integer.
            DateTime dt = Julian ? Common.DateTimeUtilities.ConvertFromJulian(time) : Common.DateTimeUtilities.UnixTimeToDateTime(time);
            string res = "";
            if (DurationCtrl != null)
            {
                res = DateData.FormatDuration(time);
            }
            else if (DateCtrl != null)
            {
                // "D" is the long date pattern and "t" the short time pattern of the current
                // culture, the same ones Reload uses.
                res = dt.ToString("D");
            }
            else if (TimeCtrl != null)
            {
                res = dt.ToString("t");
            }
            else
            {
                res = dt.ToString("D") + " " + dt.ToString("t");
            }
            return res;
        }
        /// <summary>
        /// Writes the working value back to FieldData; SetTime calls it on every change, so picks
        /// are stored without a separate save.
        /// </summary>
        public override void SaveToData()
        {
            FieldData.Set(TimeValue);
        }

        /// <summary>
        /// Converts a DateTime into the field's integer form according to Julian, then hands it to
        /// the integer overload.
        /// </summary>
        public void SetTime(DateTime time)
        {
            int unix_time = 0;
			if (!Julian)
			{
				unix_time = Common.DateTimeUtilities.DateTimeToUnixTime(time);
			}
			else
			{
				unix_time = Common.DateTimeUtilities.ConvertToJulian(time);
			}
            SetTime(unix_time);
        }
        /// <summary>
        /// Single entry point for every picker result and Clear button. It stores, saves, then
        /// reloads the child so the text shows the new value; zero clears the field.
        /// </summary>
        public void SetTime(int time)
        {
            TimeValue = time;

            SaveToData();

            if (DateCtrl != null)
            {
                DateCtrl.Reload();
            }
            if (TimeCtrl != null)
            {
                TimeCtrl.Reload();
            }
            if (DateTimeCtrl != null)
            {
                DateTimeCtrl.Reload();
            }
            if (DurationCtrl != null)
            {
                DurationCtrl.Reload();
            }
        }

        // Use this if you want to display current if none set
        public DateTime GetTime(bool use_current = false)
        {
			// With use_current set and nothing stored, this also writes the current time into
			// TimeValue without saving it, so a later SaveToData would persist it.
			DateTime ret;
			if (!Julian)
			{
				if (use_current && TimeValue == 0)
				{
					TimeValue = Common.DateTimeUtilities.DateTimeToUnixTime(System.DateTime.Now);
				}
				// Converts TimeValue as it stands; zero maps to whatever the converter gives for
				// zero, which is why callers check for zero first.
				ret = Common.DateTimeUtilities.UnixTimeToDateTime(TimeValue);
			} 
			else
			{
				if (use_current && TimeValue == 0)
				{
					TimeValue = Common.DateTimeUtilities.ConvertToJulian(System.DateTime.Now);
				}
				ret = Common.DateTimeUtilities.ConvertFromJulian(TimeValue); 
			}
			return ret;
        }

        // Separate date and time controls
        public class DateTimeControl : TextView, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
        {
            /// <summary>
            /// Owning field; read for TimeValue, DateData and GetTime, and written only through
            /// SetTime.
            /// </summary>
            DateField _Parent;
            /// <summary>
            /// True for a date picker and long-date text, false for a time picker and short-time
            /// text.
            /// </summary>
            bool IsDate;

            /// <summary>
            /// The dialog currently open. The set and clear handlers act only while it is non-null
            /// and then null it, so each dialog changes the value at most once.
            /// </summary>
            AlertDialog Dlg = null;
                
            public DateTimeControl(Context context, DateField parent, bool isdate)
                : base(context)
            {
                _Parent = parent;
                IsDate = isdate;

                SetTextColor(Setup.Instance.FieldDataFont.Color);
                SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

                SetSingleLine(true);

                this.Click += HandleClick;
                this.Background = Resources.GetDrawable(Resource.Drawable.PickerBackground);
                int l = PaddingLeft;
                int r = PaddingRight;
                // Keeps the background's right-minus-left padding difference. For example, left 4
                // and right 40 gives a right padding of 8 + 40 - 4 = 44.
                this.SetPadding(8, 2, 8 + r - l, 2);

                // Shows the value that the parent loaded before this control was created.
                Reload();
            }

            /// <summary>
            /// Gets the allowed range for the current record, clamps the starting value into it,
            /// then opens a date or time dialog. Limits apply only to the date dialog.
            /// </summary>
            void HandleClick(object sender, EventArgs e)
            {
                var FixedRange = _Parent.DateData.DateFilter.FilteredDateRange(_Parent.DateData.Script.Rec);
                int? min = FixedRange.Item1;
                int? max = FixedRange.Item2;
                _Parent.DropKeyboard();

                // Falls back to now when nothing is stored, which also sets the parent's TimeValue
                // as a side effect.
                DateTime dt = _Parent.GetTime(true);
                
                if (IsDate)
                {
                    // Clamps the starting value so the picker opens inside the range; a null bound
                    // leaves that side open.
                    int now = Common.DateTimeUtilities.DateTimeToUnixTime(dt);
                    if (min != null && now < min)
                    {
                        now = min.Value;
                        dt = Common.DateTimeUtilities.UnixTimeToDateTime(now);
                    }
                    if (max != null && now > max)
                    {
                        now = max.Value;
                        dt = Common.DateTimeUtilities.UnixTimeToDateTime(now);
                    }

                    // Android date pickers count months from 0, so January is passed as 0.
                    DatePickerDialog date_dlg = new DatePickerDialog(Context, this, dt.Year, dt.Month - 1, dt.Day);
                    Dlg = date_dlg;
                    Dlg.SetTitle(Locale.Res.DlgSetDate);
                    Dlg.SetButton((int)DialogButtonType.Neutral, Locale.Res.ButtonClear, ClearTime);
                    if (min != null)
                    {
                        var mind = Common.DateTimeUtilities.UnixTimeToDateTime(min.Value);
                        // The lower limit is moved to midnight of its day so the whole first day
                        // can be picked.
                        mind = new DateTime(mind.Year, mind.Month, mind.Day, 0, 0, 0);
                        long mind_epoch = Common.DateTimeUtilities.DateTimeToUnixTime(mind);
                        min = (int)mind_epoch;
                        // DatePicker MinDate and MaxDate are in milliseconds, while the utilities
                        // work in seconds.
                        mind_epoch *= 1000;
                        // Raises MaxDate first so the new MinDate is never set above it.
                        if (mind_epoch > date_dlg.DatePicker.MaxDate)
                        {
                            date_dlg.DatePicker.MaxDate = Int64.MaxValue;
                        }
                        date_dlg.DatePicker.MinDate = mind_epoch;
                    }
                    if (max != null)
                    {
                        var maxd = Common.DateTimeUtilities.UnixTimeToDateTime(max.Value);
                        // The upper limit is moved to 23:59:59 of its day so the whole last day
                        // can be picked.
                        maxd = new DateTime(maxd.Year, maxd.Month, maxd.Day, 23, 59, 59);
                        long maxd_epoch = Common.DateTimeUtilities.DateTimeToUnixTime(maxd);
                        maxd_epoch *= 1000;
                        // Lowers MinDate first so the new MaxDate is never set below it.
                        if (maxd_epoch < date_dlg.DatePicker.MinDate)
                        {
                            date_dlg.DatePicker.MinDate = Int64.MinValue;
                        }
                        date_dlg.DatePicker.MaxDate = maxd_epoch;
                    }
                    Dlg.Show();
                }
                else
                {
                    // The false argument asks for a 12-hour clock rather than 24-hour.
                    Dlg = new TimePickerDialog(Context, this, dt.Hour, dt.Minute, false);
                    Dlg.SetTitle(Locale.Res.DlgSetTime);
                    Dlg.SetButton((int)DialogButtonType.Neutral, Locale.Res.ButtonClear, ClearTime);
                    Dlg.Show();
                }
            }
            /// <summary>
            /// The Neutral button on either dialog stores zero, which Reload then shows as empty
            /// text.
            /// </summary>
            public void ClearTime(object sender, DialogClickEventArgs args)
            {
                if (Dlg != null)
                {
                    _Parent.SetTime((int)0);

                    Dlg = null;
                }
            }

            // Remove warnings re: missing DatePickerDialog.IOnDateSetListener
            #pragma warning disable 0108
            public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
            {
                // Skipped when Dlg is already null, so a repeated callback for the same dialog
                // does nothing.
                if (Dlg != null)
                {
                    // Keeps the time of day already stored, or takes now's time if none. For
                    // example, a stored 14:30:15 and a picked 3 March give 3 March 14:30:15.
                    DateTime odt = _Parent.TimeValue > 0 ? Common.DateTimeUtilities.UnixTimeToDateTime(_Parent.TimeValue) : System.DateTime.Now;
                    DateTime dt = new DateTime(year, monthOfYear + 1, dayOfMonth, odt.Hour, odt.Minute, odt.Second, odt.Kind);
                    _Parent.SetTime(dt);

                    Dlg = null;
                }
            }

            // Remove warnings re: missing TimePickerDialog.IOnTimeSetListener)
            #pragma warning disable 0108
            public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
            {
                if (Dlg != null)
                {
                    // Keeps the stored date, or today's if none, and replaces only the hour and
                    // minute; seconds become 0.
                    var odt = _Parent.TimeValue > 0 ? Common.DateTimeUtilities.UnixTimeToDateTime(_Parent.TimeValue) : System.DateTime.Now;
                    DateTime dt = new DateTime(odt.Year, odt.Month, odt.Day, hourOfDay, minute, 0, odt.Kind);
                    _Parent.SetTime(dt);

                    Dlg = null;
                }
            }
            /// <summary>
            /// Empty text for zero; otherwise the value is converted to local time and shown as a
            /// long date or a short time.
            /// </summary>
            public void Reload()
            {
                string value = "";
                if (_Parent.TimeValue != 0)
                {
                    DateTime dt = _Parent.GetTime();
                    
                    dt = dt.ToLocalTime();
                    value = dt.ToString(IsDate ? "D" : "t");
                }
                Text = value;
            }
        }

        // Combined date and time control
        public class CustomDateTimeControl : TextView, DatePicker.IOnDateChangedListener
        {
            /// <summary>
            /// Fields shared by HandleClick and the dialog callbacks; each click rebuilds the
            /// pickers and overwrites them.
            /// </summary>
            DateField _Parent;
            AlertDialog DialogMain;
            TimePicker TimeCtrl;
            DatePicker DateCtrl;
            /// <summary>
            /// Lower limit in Unix seconds. HandleClick replaces it with midnight of its day, so
            /// ValidDateTime accepts the whole first day.
            /// </summary>
            int? MinimumDate;
            /// <summary>
            /// Upper limit in Unix seconds, kept unrounded. For example, a limit of 17:00 lets the
            /// picker reach that day, but ValidDateTime rejects 17:01.
            /// </summary>
            int? MaximumDate;

            public CustomDateTimeControl(Context context, DateField parent)
                : base(context)
            {
                _Parent = parent;

                SetTextColor(Setup.Instance.FieldDataFont.Color);
                SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

                SetSingleLine(true);

                this.Click += HandleClick;
                this.Background = Resources.GetDrawable(Resource.Drawable.PickerBackground);
                int l = PaddingLeft;
                int r = PaddingRight;
                this.SetPadding(8, 2, 8 + r - l, 2);

                Reload();
            }

            /// <summary>
            /// Reads the range, clamps the starting value, then builds one dialog that holds a date
            /// picker above a time picker.
            /// </summary>
            void HandleClick(object sender, EventArgs e)
            {
                var FixedRange = _Parent.DateData.DateFilter.FilteredDateRange(_Parent.DateData.Script.Rec);
                MinimumDate = FixedRange.Item1;
                MaximumDate = FixedRange.Item2;
                _Parent.DropKeyboard();

                DateTime setting = _Parent.GetTime(true);
                int now = Common.DateTimeUtilities.DateTimeToUnixTime(setting);
                if (MinimumDate != null && now < MinimumDate)
                {
                    now = MinimumDate.Value;
                    setting = Common.DateTimeUtilities.UnixTimeToDateTime(now);
                }
                if (MaximumDate != null && now > MaximumDate)
                {
                    now = MaximumDate.Value;
                    setting = Common.DateTimeUtilities.UnixTimeToDateTime(now);
                }

                // define dialog
                AlertDialog.Builder dlg_main = new AlertDialog.Builder(Context);
                dlg_main.SetTitle(Locale.Res.DlgSetDateAndTime);
                // Not cancellable, so it closes only through its Cancel, Clear or Set buttons.
                dlg_main.SetCancelable(false);

                // configure layout
                LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.CenterVertical;

                // The pickers sit inside a ScrollView so tall content can still be reached on
                // short screens.
                ScrollView sv = new ScrollView(Context);
                LinearLayout overview = new LinearLayout(Context);
                overview.Orientation = Orientation.Vertical;

                LinearLayout columns = new LinearLayout(Context);
                columns.Orientation = Orientation.Vertical;

                // create date field
                DateCtrl = new DatePicker(Context);
                if (MinimumDate != null)
                {
                    var mind = Common.DateTimeUtilities.UnixTimeToDateTime(MinimumDate.Value);
                    // Same midnight and millisecond handling as the separate date dialog, except
                    // the rounded value is kept in MinimumDate for validation.
                    mind = new DateTime(mind.Year, mind.Month, mind.Day, 0, 0, 0);
                    long mind_epoch = Common.DateTimeUtilities.DateTimeToUnixTime(mind);
                    MinimumDate = (int)mind_epoch;
                    mind_epoch *= 1000;
                    if (mind_epoch > DateCtrl.MaxDate)
                    {
                        DateCtrl.MaxDate = Int64.MaxValue;
                    }
                    DateCtrl.MinDate = mind_epoch;
                }
                if (MaximumDate != null)
                {
                    var maxd = Common.DateTimeUtilities.UnixTimeToDateTime(MaximumDate.Value);
                    maxd = new DateTime(maxd.Year, maxd.Month, maxd.Day, 23, 59, 59);
                    long maxd_epoch = Common.DateTimeUtilities.DateTimeToUnixTime(maxd);
                    maxd_epoch *= 1000;
                    if (maxd_epoch < DateCtrl.MinDate)
                    {
                        DateCtrl.MinDate = Int64.MinValue;
                    }
                    DateCtrl.MaxDate = maxd_epoch;
                }

                // Registers this control as the date change listener, so every date change
                // re-checks the Set button.
                DateCtrl.Init(setting.Year, setting.Month - 1, setting.Day, this);

                param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.Center;
                columns.AddView(DateCtrl, param);

                // create time control
                TimeCtrl = new TimePicker(Context);
                // TimePicker's CurrentHour and CurrentMinute are Java Integer objects, hence the
                // boxing.
                TimeCtrl.CurrentHour = Java.Lang.Integer.ValueOf(setting.Hour);
                TimeCtrl.CurrentMinute = Java.Lang.Integer.ValueOf(setting.Minute);
                TimeCtrl.TimeChanged += OnTimeChanged;

                param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.Center;
                columns.AddView(TimeCtrl, param);

                // finish overview
                param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.Center;
                overview.AddView(columns, param);

                // NOTE: I'm trying to avoid creating a big horizontal scroll bar, but
                //       it does appear that some phones (e.g. Essential PH-1) will allow
                //       the time picker to go partially outside the border. An alternative
                //       might be to test if we are using a device of a certain width and
                //       then apply the scrollview, but I'm not sure I want to do that.
                sv.AddView(overview, param);

                dlg_main.SetView(sv);

                // add buttons
                dlg_main.SetNegativeButton(Locale.Res.ButtonCancel, DialogCancel);
                dlg_main.SetNeutralButton(Locale.Res.ButtonClear, DialogClear);
                // Set validates the picked value itself, Clear stores zero, and Cancel leaves the
                // value alone.
                dlg_main.SetPositiveButton(Locale.Res.ButtonSet, DialogSet);

                // show dialog
                DialogMain = dlg_main.Create();
                DialogMain.Show();
            }

            /// <summary>
            /// Button -1 is the dialog's positive (Set) button; it is disabled while the picked
            /// date and time fall outside the range.
            /// </summary>
            public void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth)
            {
                // Guarded because the listener is attached before DialogMain is created for this
                // click.
                if (DialogMain != null)
                {
                    DialogMain.GetButton(-1).Enabled = ValidDateTime();
                }
            }

            /// <summary>
            /// Fires only from user changes after the dialog exists, so no null guard is used here.
            /// </summary>
            void OnTimeChanged(object sender, TimePicker.TimeChangedEventArgs e)
            {
                DialogMain.GetButton(-1).Enabled = ValidDateTime();
            }

            /// <summary>
            /// Builds a local DateTime with seconds at 0 from both pickers and checks its Unix
            /// seconds against the stored limits. A null limit never fails.
            /// </summary>
            public bool ValidDateTime()
            {
                DateTime time = new DateTime(DateCtrl.Year, DateCtrl.Month + 1, DateCtrl.DayOfMonth, TimeCtrl.CurrentHour.IntValue(), TimeCtrl.CurrentMinute.IntValue(), 0, DateTimeKind.Local);
                bool valid = true;
                int now = Common.DateTimeUtilities.DateTimeToUnixTime(time);
                if (MinimumDate != null && now < MinimumDate)
                {
                    valid = false;
                }
                if (MaximumDate != null && now > MaximumDate)
                {
                    valid = false;
                }

                return valid;
            }

            /// <summary>
            /// Leaves the stored value unchanged; any TimeValue written by GetTime(true) when the
            /// dialog opened stays unsaved.
            /// </summary>
            public void DialogCancel(object sender, DialogClickEventArgs args)
            {

            }
            public void DialogClear(object sender, DialogClickEventArgs args)
            {
                _Parent.SetTime((int)0);
            }
            /// <summary>
            /// Checks the range again before storing, and shows an error message instead of saving
            /// when the value is outside it.
            /// </summary>
            public void DialogSet(object sender, DialogClickEventArgs args)
            {
                DateTime setting = new DateTime(DateCtrl.Year, DateCtrl.Month + 1, DateCtrl.DayOfMonth, TimeCtrl.CurrentHour.IntValue(), TimeCtrl.CurrentMinute.IntValue(), 0, DateTimeKind.Local);

                if (ValidDateTime())
                {
                    _Parent.SetTime(setting);
                }
                else
                {
                    MessageBox.Show(Locale.Res.DlgErrorInvalidDateTitle, Locale.Res.DlgErrorInvalidDateBody);
                }

            }

            /// <summary>
            /// Empty text for zero; otherwise the local long date and short time, joined by a
            /// space.
            /// </summary>
            public void Reload()
            {
                string value = "";
                if (_Parent.TimeValue != 0)
                {
                    DateTime dt = _Parent.GetTime();
                    dt = dt.ToLocalTime();
                    value = dt.ToString("D") + " " + dt.ToString("t");
                }
                Text = value;
            }

        }

        /// <summary>
        /// Edits a duration as days, hours, minutes and seconds, and stores the total seconds plus
        /// the Date's duration base.
        /// </summary>
        public class DurationControl : TextView
        {
            DateField _Parent;
            AlertDialog DialogMain;
            /// <summary>
            /// Four pickers, one for each unit, in the same order as Durations and SpinnerMax.
            /// </summary>
            NumberPicker[] Spinners;
            /// <summary>
            /// Upper limits for days, hours, minutes and seconds, matching the weights used in
            /// DialogSet.
            /// </summary>
            int[] SpinnerMax = new int[] { 364, 23, 59, 59 };
            /// <summary>
            /// Four editable parts, taken from SplitDuration when the dialog opens and updated by
            /// each picker as it changes.
            /// </summary>
            int[] Durations;

            public DurationControl(Context context, DateField parent)
                : base(context)
            {
                _Parent = parent;

                SetTextColor(Setup.Instance.FieldDataFont.Color);
                SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

                SetSingleLine(true);

                this.Click += (object sender, EventArgs e) => {
                    OpenDialog();
                };
                this.Background = Resources.GetDrawable(Resource.Drawable.PickerBackground);
                int l = PaddingLeft;
                int r = PaddingRight;
                this.SetPadding(8, 2, 8 + r - l, 2);

                Reload();
            }

            /// <summary>
            /// Splits the current value into parts, builds a row of four labelled pickers, then
            /// shows a dialog that can only be closed through its buttons.
            /// </summary>
            void OpenDialog()
            {
                _Parent.DropKeyboard();

                // Spinners
                int duration = _Parent.TimeValue;
                Durations = _Parent.DateData.SplitDuration(duration);

                // define dialog
                AlertDialog.Builder dlg_main = new AlertDialog.Builder(Context);
                dlg_main.SetTitle(Locale.Res.DlgSetDuration);
                dlg_main.SetCancelable(false);

                // configure layout
                LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.CenterVertical;

                ScrollView sv = new ScrollView(Context);

                // have spinners on one line
                LinearLayout overview = new LinearLayout(Context);
                overview.Orientation = Orientation.Vertical;

                LinearLayout row = new LinearLayout(Context);
                row.Orientation = Orientation.Horizontal;

                // setup spinners
                this.Spinners = new NumberPicker[4];
                // Indexed 0 to 3 in the same unit order as the pickers.
                var labels = _Parent.DateData.GetDurationLabels();
                for (int i = 0; i < 4; i++)
                {
                    LinearLayout spinner_container = new LinearLayout(Context);
                    spinner_container.Orientation = Orientation.Vertical;

                    TextView label = new TextView(Context);
                    label.Text = labels[i];
                    label.SetTextColor(Setup.Instance.FieldLabelFont.Color);
                    label.SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.FieldLabelFont.Size);
                    label.SetTypeface(Setup.Instance.FieldLabelFont, Setup.Instance.FieldLabelFont);
                    label.SetSingleLine(true);
                    param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                    param.Gravity = GravityFlags.Center;
                    spinner_container.AddView(label, param);

                    Spinners[i] = new NumberPicker(Context);
                    Spinners[i].MinValue = 0;
                    Spinners[i].MaxValue = SpinnerMax[i];
                    // Scrolling stops at 0 and at the maximum instead of wrapping around.
                    Spinners[i].WrapSelectorWheel = false;
                    Spinners[i].Value = Durations[i];
                    // The shared handler reads the index from Tag because every lambda in a C# for
                    // loop captures the same i, which would be 4 by the time any handler runs.
                    Spinners[i].Tag = i;
                    Spinners[i].ValueChanged += (object s, NumberPicker.ValueChangeEventArgs e) =>
                    {
                        Durations[(int)((NumberPicker)s).Tag] = e.NewVal;
                    };
                    // Blocks focus on the picker's inner text box so no keyboard opens; values
                    // change only by scrolling.
                    Spinners[i].DescendantFocusability = DescendantFocusability.BlockDescendants;
                    param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                    param.Gravity = GravityFlags.Center;
                    spinner_container.AddView(Spinners[i], param);

                    param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                    param.Gravity = GravityFlags.Center;
                    row.AddView(spinner_container, param);
                }

                // finish overview
                param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.Center;
                overview.AddView(row, param);

                param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
                param.Gravity = GravityFlags.Center;
                sv.AddView(overview, param);

                dlg_main.SetView(sv);

                // add buttons
                dlg_main.SetNegativeButton(Locale.Res.ButtonCancel, DialogCancel);
                dlg_main.SetNeutralButton(Locale.Res.ButtonClear, DialogClear);
                dlg_main.SetPositiveButton(Locale.Res.ButtonSet, DialogSet);

                // show dialog
                DialogMain = dlg_main.Create();
                DialogMain.Show();
            }

            public void DialogCancel(object sender, DialogClickEventArgs args)
            {

            }
            public void DialogClear(object sender, DialogClickEventArgs args)
            {
                _Parent.SetTime((int)0);
            }
            /// <summary>
            /// Weights each part in seconds. For example, 1 day, 2 h, 3 min and 4 s give 86400 +
            /// 7200 + 180 + 4 = 93784, then the base is added. At the limits the sum is 31535999,
            /// which fits in an int.
            /// </summary>
            public void DialogSet(object sender, DialogClickEventArgs args)
            {
                // add base
                var setting = Durations[0] * 24 * 60 * 60 +
                              Durations[1] * 60 * 60 +
                              Durations[2] * 60 +
                              Durations[3];
                setting += _Parent.DateData.GetDurationBase();
                _Parent.SetTime(setting);
            }

            /// <summary>
            /// Empty text for zero; otherwise the Date's own duration formatting of the raw value.
            /// </summary>
            public void Reload()
            {
                string value = "";
                if (_Parent.TimeValue != 0)
                {
                    value = _Parent.DateData.FormatDuration(_Parent.TimeValue);
                }
                Text = value;
            }
        }
    }
}
