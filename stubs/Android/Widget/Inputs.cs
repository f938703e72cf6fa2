// Stand-in for Mono.Android's Android.Widget input controls: CompoundButton and Switch, ProgressBar and SeekBar,
// DatePicker, TimePicker and NumberPicker. Each keeps its value and raises its change event when the value
// changes (pressing a switch toggles it).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public abstract partial class CompoundButton : Button
    {
        protected CompoundButton(Context context) : base(context) { }
        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        private bool _Checked;
        public virtual bool Checked
        {
            get { return _Checked; }
            set
            {
                if (_Checked == value) return;
                _Checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs());
            }
        }

        // The handlers read the button's state.
        public partial class CheckedChangeEventArgs : EventArgs { }

        /// <summary>
        /// These event args carry nothing, unlike Mono.Android's, which give the changed values;
        /// the same holds for the seek bar's and time picker's args.
        /// </summary>
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        // A press toggles the state, then the click listeners run.
        public override bool PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
            // This stub always reports the click as handled, where Android returns whether a click
            // listener handled it.
            return true;
        }
    }

    public partial class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
        protected Switch(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public string TextOn { get; set; }
        public string TextOff { get; set; }
    }

    public partial class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        private int _Max = 100;
        public int Max
        {
            get { return _Max; }
            set
            {
                _Max = Math.Max(0, value);
                if (_Progress > _Max) Progress = _Max;
            }
        }

        private int _Progress;
        public int Progress
        {
            get { return _Progress; }
            set
            {
                value = Math.Max(0, Math.Min(_Max, value));
                if (value == _Progress) return;
                _Progress = value;
                OnProgressChanged();
            }
        }

        internal virtual void OnProgressChanged() { }
    }

    public abstract partial class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context) { Focusable = true; }
        protected AbsSeekBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public partial class SeekBar : AbsSeekBar
    {
        public SeekBar(Context context) : base(context) { }
        protected SeekBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        // The handlers read the bar's progress.
        public partial class ProgressChangedEventArgs : EventArgs { }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        internal override void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs());
        }
    }

    public partial class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context) { var now = DateTime.Now; _Date = now.Date; }
        protected DatePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public partial interface IOnDateChangedListener
        {
            void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth);
        }

        private DateTime _Date;
        private IOnDateChangedListener _Listener;

        public int Year => _Date.Year;
        public int Month => _Date.Month - 1;
        public int DayOfMonth => _Date.Day;

        // The range, in milliseconds since 1970 (UTC), that a date may be picked from.
        public long MinDate { get; set; } = -2208988800000L;
        /// <summary>
        /// MinDate and MaxDate are only stored: neither Init nor UpdateDate keeps the date within
        /// them, unlike Android's picker, which clamps its date to that range.
        /// </summary>
        public long MaxDate { get; set; } = 4102444800000L;

        public void Init(int year, int monthOfYear, int dayOfMonth, IOnDateChangedListener onDateChangedListener)
        {
            _Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            _Listener = onDateChangedListener;
        }

        // Picks a date as the user does; the listener hears of it.
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            var d = new DateTime(year, month + 1, dayOfMonth);
            if (d == _Date) return;
            _Date = d;
            _Listener?.OnDateChanged(this, year, month, dayOfMonth);
        }
    }

    public partial class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context) { var now = DateTime.Now; _Hour = now.Hour; _Minute = now.Minute; }
        protected TimePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        private int _Hour, _Minute;

        public Java.Lang.Integer CurrentHour
        {
            get { return Java.Lang.Integer.ValueOf(_Hour); }
            set { SetTime(value.IntValue(), _Minute); }
        }

        public Java.Lang.Integer CurrentMinute
        {
            get { return Java.Lang.Integer.ValueOf(_Minute); }
            set { SetTime(_Hour, value.IntValue()); }
        }

        private void SetTime(int hour, int minute)
        {
            if (hour == _Hour && minute == _Minute) return;
            _Hour = hour;
            _Minute = minute;
            TimeChanged?.Invoke(this, new TimeChangedEventArgs());
        }

        // The handlers read the picker's time.
        public partial class TimeChangedEventArgs : EventArgs { }

        public event EventHandler<TimeChangedEventArgs> TimeChanged;
    }

    public partial class NumberPicker : LinearLayout
    {
        public NumberPicker(Context context) : base(context) { Orientation = Orientation.Vertical; }
        protected NumberPicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Setting MinValue or MaxValue neither checks the bound nor moves Value into the new
        /// range, unlike Android, which rejects a negative minimum and pulls the value inside.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public bool WrapSelectorWheel { get; set; } = true;

        private int _Value;
        public int Value
        {
            get { return _Value; }
            set { _Value = Math.Max(MinValue, Math.Min(MaxValue, value)); }
        }

        public partial class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(int newVal) { NewVal = newVal; }
            public int NewVal { get; }
        }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        // The user turns the wheel to `value`; the listeners hear of it.
        public void Pick(int value)
        {
            int old = _Value;
            Value = value;
            if (_Value != old) ValueChanged?.Invoke(this, new ValueChangeEventArgs(_Value));
        }
    }
}
