// Stand-in for Syncfusion's schedule for Android (Com.Syncfusion.Schedule, .Enums): a plain view, no
// calendar grid is drawn. It keeps its appointments, view settings and selected date, and shows the
// appointments of the day, week, work week or month on view as buttons (their subjects) that raise
// the tap, double tap and long press events; in month view the days that have appointments are shown
// and a tapped day lists its appointments inline or as an agenda.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using Android.Views;
using Android.Widget;
using Com.Syncfusion.Schedule.Enums;
using Calendar = Java.Util.Calendar;
using Syncfusion.StandIn;

namespace Com.Syncfusion.Schedule.Enums
{
    public enum ScheduleView
    {
        DayView = 0,
        WeekView = 1,
        WorkWeekView = 2,
        MonthView = 3,
    }
}

namespace Com.Syncfusion.Schedule
{
    public partial class ScheduleAppointment : Java.Lang.Object
    {
        public Calendar StartTime { get; set; }
        public Calendar EndTime { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Notes { get; set; }
        public object RecurrenceId { get; set; }
        public double MinHeight { get; set; }
        /// <summary>
        /// Color is never read in this stub, so every appointment shows as a plain button, while
        /// Syncfusion's schedule paints each appointment in its Color.
        /// </summary>
        public int Color { get; set; }
    }

    public partial class MonthViewSettings : Java.Lang.Object
    {
        public bool ShowAppointmentsInline { get; set; }
        public bool ShowAgendaView { get; set; }
    }

    public partial class DayViewSettings : Java.Lang.Object
    {
        /// <summary>
        /// The work hours here and in the week and work week settings are stored but never read in
        /// this stub, so they change nothing on view, unlike Syncfusion, whose day and week views
        /// mark the working hours.
        /// </summary>
        public double WorkStartHour { get; set; } = 9;
        public double WorkEndHour { get; set; } = 18;
    }

    public partial class WeekViewSettings : Java.Lang.Object
    {
        public double WorkStartHour { get; set; } = 9;
        public double WorkEndHour { get; set; } = 18;
    }

    public partial class WorkWeekViewSettings : Java.Lang.Object
    {
        public double WorkStartHour { get; set; } = 9;
        public double WorkEndHour { get; set; } = 18;
    }

    public partial class CellTappedEventArgs : EventArgs
    {
        internal CellTappedEventArgs(ScheduleAppointment appointment) { ScheduleAppointment = appointment; }

        public ScheduleAppointment ScheduleAppointment { get; }
    }

    public partial class AppointmentLoadedEventArgs : EventArgs
    {
        internal AppointmentLoadedEventArgs(ScheduleAppointment appointment) { Appointment = appointment; }
        public ScheduleAppointment Appointment { get; }
    }

    public partial class MonthInlineAppointmentLoadedEventArgs : EventArgs
    {
        internal MonthInlineAppointmentLoadedEventArgs(ScheduleAppointment appointment) { Appointment = appointment; }
        public ScheduleAppointment Appointment { get; }
        public View View { get; set; }
    }

    public partial class MonthInlineAppointmentTappedEventArgs : EventArgs
    {
        internal MonthInlineAppointmentTappedEventArgs(ScheduleAppointment appointment) { ScheduleAppointment = appointment; }
        public ScheduleAppointment ScheduleAppointment { get; }
    }

    public partial class SfSchedule : FrameLayout
    {
        private readonly LinearLayout _Content;
        private readonly TapTracker _Taps = new TapTracker();
        private readonly List<ScheduleAppointment> _Appointments = new List<ScheduleAppointment>();
        private IEnumerable _ItemsSource;
        private ScheduleView _ScheduleView = ScheduleView.WeekView;
        private DateTime _SelectedDay = DateTime.Today;
        private DateTime? _OpenDay;

        public SfSchedule(Context context) : base(context)
        {
            _Content = new LinearLayout(context) { Orientation = Orientation.Vertical };
            AddView(_Content, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
            Rebuild();
        }

        public event EventHandler<CellTappedEventArgs> CellTapped;
        public event EventHandler<CellTappedEventArgs> CellDoubleTapped;
        public event EventHandler<CellTappedEventArgs> CellLongPressed;
        public event EventHandler<AppointmentLoadedEventArgs> AppointmentLoaded;
        public event EventHandler<MonthInlineAppointmentTappedEventArgs> MonthInlineAppointmentTapped;
        public event EventHandler<MonthInlineAppointmentLoadedEventArgs> MonthInlineAppointmentLoaded;

        public MonthViewSettings MonthViewSettings { get; set; } = new MonthViewSettings();
        public DayViewSettings DayViewSettings { get; set; } = new DayViewSettings();
        public WeekViewSettings WeekViewSettings { get; set; } = new WeekViewSettings();
        public WorkWeekViewSettings WorkWeekViewSettings { get; set; } = new WorkWeekViewSettings();
        /// <summary>
        /// EnableNavigation is never read; this stub has no swiping between dates, and the selected
        /// day changes only when a day is tapped in month view.
        /// </summary>
        public bool EnableNavigation { get; set; }

        public ScheduleView ScheduleView
        {
            get { return _ScheduleView; }
            set { _ScheduleView = value; _OpenDay = null; Rebuild(); }
        }

        /// <summary>The date the schedule shows (today at start).</summary>
        public Calendar SelectedDate
        {
            get
            {
                var cal = Calendar.Instance;
                cal.TimeInMillis = new DateTimeOffset(_SelectedDay).ToUnixTimeMilliseconds();
                return cal;
            }
        }

        /// <summary>The appointments: ScheduleAppointment items.</summary>
        public IEnumerable ItemsSource
        {
            get { return _ItemsSource; }
            set
            {
                _ItemsSource = value;
                _Appointments.Clear();
                if (value != null)
                {
                    foreach (object item in value)
                    {
                        if (item is ScheduleAppointment appt && appt.StartTime != null)
                            _Appointments.Add(appt);
                    }
                }
                _Appointments.Sort((a, b) => a.StartTime.TimeInMillis.CompareTo(b.StartTime.TimeInMillis));
                Rebuild();
            }
        }

        private static DateTime Day(Calendar cal)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(cal.TimeInMillis).LocalDateTime.Date;
        }

        /// <summary>The first day on view and the day after the last.</summary>
        private void Range(out DateTime first, out DateTime end)
        {
            switch (_ScheduleView)
            {
                case ScheduleView.DayView:
                    first = _SelectedDay;
                    end = first.AddDays(1);
                    break;
                case ScheduleView.WorkWeekView:
                    first = _SelectedDay.AddDays(-(((int)_SelectedDay.DayOfWeek + 6) % 7));
                    end = first.AddDays(5);
                    break;
                case ScheduleView.MonthView:
                    first = new DateTime(_SelectedDay.Year, _SelectedDay.Month, 1);
                    end = first.AddMonths(1);
                    break;
                default:
                    first = _SelectedDay.AddDays(-(int)_SelectedDay.DayOfWeek);
                    end = first.AddDays(7);
                    break;
            }
        }

        /// <summary>The appointments that take place on a day of [first, end).</summary>
        private List<ScheduleAppointment> Within(DateTime first, DateTime end)
        {
            var found = new List<ScheduleAppointment>();
            foreach (var appt in _Appointments)
            {
                DateTime start = Day(appt.StartTime);
                DateTime last = appt.EndTime != null ? Day(appt.EndTime) : start;
                if (last < start)
                    last = start;
                if (start < end && last >= first)
                    found.Add(appt);
            }
            return found;
        }

        private void Rebuild()
        {
            _Content.RemoveAllViews();
            Range(out DateTime first, out DateTime end);
            string title = _ScheduleView == ScheduleView.MonthView
                ? first.ToString("MMMM yyyy", CultureInfo.CurrentCulture)
                : end.AddDays(-1) == first ? first.ToString("D", CultureInfo.CurrentCulture)
                : first.ToString("d", CultureInfo.CurrentCulture) + " - " + end.AddDays(-1).ToString("d", CultureInfo.CurrentCulture);
            _Content.AddView(new TextView(Context) { Text = title });

            if (_ScheduleView != ScheduleView.MonthView)
            {
                foreach (var appt in Within(first, end))
                {
                    AppointmentLoaded?.Invoke(this, new AppointmentLoadedEventArgs(appt));
                    _Content.AddView(AppointmentButton(appt));
                }
                return;
            }

            // Month view: the days with appointments, and the appointments of the day tapped.
            var days = new SortedDictionary<DateTime, int>();
            foreach (var appt in Within(first, end))
            {
                DateTime day = Day(appt.StartTime) < first ? first : Day(appt.StartTime);
                days[day] = days.TryGetValue(day, out int n) ? n + 1 : 1;
            }
            foreach (var pair in days)
            {
                DateTime day = pair.Key;
                var cell = new Button(Context) { Text = day.Day.ToString(CultureInfo.CurrentCulture) + " (" + pair.Value + ")" };
                cell.Click += (s, e) => DayTapped(day);
                _Content.AddView(cell);
            }
            if (_OpenDay.HasValue)
            {
                foreach (var appt in Within(_OpenDay.Value, _OpenDay.Value.AddDays(1)))
                {
                    if (MonthViewSettings.ShowAppointmentsInline)
                    {
                        var args = new MonthInlineAppointmentLoadedEventArgs(appt);
                        MonthInlineAppointmentLoaded?.Invoke(this, args);
                        View view = args.View;
                        if (view == null)
                        {
                            var button = new Button(Context) { Text = appt.Subject ?? "" };
                            button.Click += (s, e) => MonthInlineAppointmentTapped?.Invoke(this, new MonthInlineAppointmentTappedEventArgs(appt));
                            view = button;
                        }
                        _Content.AddView(view);
                    }
                    else if (MonthViewSettings.ShowAgendaView)
                    {
                        _Content.AddView(AppointmentButton(appt));
                    }
                }
            }
        }

        private Button AppointmentButton(ScheduleAppointment appt)
        {
            var button = new Button(Context) { Text = appt.Subject ?? "" };
            button.Click += (s, e) =>
            {
                var args = new CellTappedEventArgs(appt);
                if (_Taps.IsDoubleTap(appt))
                    CellDoubleTapped?.Invoke(this, args);
                else
                    CellTapped?.Invoke(this, args);
            };
            button.LongClick += (s, e) => CellLongPressed?.Invoke(this, new CellTappedEventArgs(appt));
            return button;
        }

        private void DayTapped(DateTime day)
        {
            // A day tap raises the events with a null appointment and no date, whereas
            // Syncfusion's cell tap arguments also carry the tapped date.
            var args = new CellTappedEventArgs(null);
            _SelectedDay = day;
            if (_Taps.IsDoubleTap(day))
                CellDoubleTapped?.Invoke(this, args);
            else
                CellTapped?.Invoke(this, args);
            _OpenDay = day;
            Rebuild();
        }
    }
}
