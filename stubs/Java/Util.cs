// Stand-in for Mono.Android's Java.Util: Calendar and Date (UUID is in Util/UUID.devices.cs).
using System;

namespace Java.Util
{
    public enum CalendarField
    {
        Era = 0, Year = 1, Month = 2, WeekOfYear = 3, DayOfMonth = 5, DayOfYear = 6, DayOfWeek = 7,
        AmPm = 9, Hour = 10, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14,
    }

    // A point in time as milliseconds since 1970 (UTC).
    public partial class Date : Java.Lang.Object
    {
        public Date() : this(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }
        public Date(long date) { Time = date; }
        public long Time { get; set; }
        public DateTime ToLocalDateTime() => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
        /// <summary>
        /// Java's Date.toString puts the time zone's name before the year; this leaves the zone
        /// out.
        /// </summary>
        public override string ToString() => ToLocalDateTime().ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    // A lenient Gregorian calendar in local time: fields set out of range roll over, as in Java.
    public partial class Calendar : Java.Lang.Object
    {
        // year, month (0-based), day, hour of day, minute, second, millisecond
        private int year, month, day, hour, minute, second, milli;

        protected Calendar() { TimeInMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        public static Calendar Instance => new Calendar();

        private DateTime Local => new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Local)
            .AddYears(year - 1).AddMonths(month).AddDays(day - 1).AddHours(hour).AddMinutes(minute).AddSeconds(second).AddMilliseconds(milli);

        private void SetLocal(DateTime t)
        {
            year = t.Year; month = t.Month - 1; day = t.Day; hour = t.Hour; minute = t.Minute; second = t.Second; milli = t.Millisecond;
        }

        public long TimeInMillis
        {
            get => new DateTimeOffset(Local).ToUnixTimeMilliseconds();
            set => SetLocal(DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime);
        }

        public Date Time
        {
            get => new Date(TimeInMillis);
            set => TimeInMillis = value.Time;
        }

        public int Get(CalendarField field)
        {
            var t = Local;
            switch (field)
            {
                case CalendarField.Era: return 1;
                case CalendarField.Year: return t.Year;
                case CalendarField.Month: return t.Month - 1;
                case CalendarField.DayOfMonth: return t.Day;
                case CalendarField.DayOfYear: return t.DayOfYear;
                case CalendarField.DayOfWeek: return (int)t.DayOfWeek + 1;
                case CalendarField.WeekOfYear: return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(t, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                case CalendarField.AmPm: return t.Hour >= 12 ? 1 : 0;
                case CalendarField.Hour: return t.Hour % 12;
                case CalendarField.HourOfDay: return t.Hour;
                case CalendarField.Minute: return t.Minute;
                case CalendarField.Second: return t.Second;
                case CalendarField.Millisecond: return t.Millisecond;
                default: throw new ArgumentException("field " + field);
            }
        }

        public void Set(CalendarField field, int value)
        {
            SetLocal(Local);
            switch (field)
            {
                case CalendarField.Year: year = value; break;
                case CalendarField.Month: month = value; break;
                case CalendarField.DayOfMonth: day = value; break;
                case CalendarField.AmPm: hour = hour % 12 + 12 * value; break;
                case CalendarField.Hour: hour = (hour >= 12 ? 12 : 0) + value; break;
                case CalendarField.HourOfDay: hour = value; break;
                case CalendarField.Minute: minute = value; break;
                case CalendarField.Second: second = value; break;
                case CalendarField.Millisecond: milli = value; break;
                // Java also lets era, week of year, day of week and day of year be set; this stub
                // throws for them.
                default: throw new ArgumentException("field " + field);
            }
        }

    }
}

namespace Java.Util.Regex
{
    // Java.Util.Regex is imported by the app (TabActivity.cs) but nothing of it is called.
    public sealed partial class Pattern : Java.Lang.Object
    {
        private Pattern() { }
    }
}
