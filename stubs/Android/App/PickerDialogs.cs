// Stand-in for Android.App DatePickerDialog and TimePickerDialog: an alert dialog holding the picker,
// whose OK button reports the picked value to the listener.
using System;
using Android.Content;
using Android.Widget;

namespace Android.App
{
    public partial class DatePickerDialog : AlertDialog
    {
        public partial interface IOnDateSetListener : Android.Runtime.IJavaObject
        {
            void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
        }

        public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
        {
            DatePicker = new DatePicker(context);
            DatePicker.Init(year, month, dayOfMonth, null);
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) => listener?.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
            SetButton((int)DialogButtonType.Negative, "Cancel", null);
        }

        public DatePicker DatePicker { get; }

        internal override void BuildContent(LinearLayout panel) => panel.AddView(DatePicker);
    }

    public partial class TimePickerDialog : AlertDialog
    {
        public partial interface IOnTimeSetListener : Android.Runtime.IJavaObject
        {
            void OnTimeSet(TimePicker view, int hourOfDay, int minute);
        }

        private readonly TimePicker picker;

        /// <summary>
        /// is24HourView is ignored in this stub, while Android passes it to the picker's
        /// setIs24HourView. The button texts are also fixed English, not Android's localized
        /// strings.
        /// </summary>
        public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            picker = new TimePicker(context);
            picker.CurrentHour = Java.Lang.Integer.ValueOf(hourOfDay);
            picker.CurrentMinute = Java.Lang.Integer.ValueOf(minute);
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) => listener?.OnTimeSet(picker, picker.CurrentHour.IntValue(), picker.CurrentMinute.IntValue()));
            SetButton((int)DialogButtonType.Negative, "Cancel", null);
        }

        internal override void BuildContent(LinearLayout panel) => panel.AddView(picker);
    }
}
