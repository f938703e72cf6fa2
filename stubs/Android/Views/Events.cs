// Stand-in for Mono.Android's Android.Views input events: a touch or key as the host runner makes it.
using System;
using System.Collections.Generic;

namespace Android.Views
{
    public partial class MotionEvent
    {
        private readonly List<float[]> _History = new List<float[]>();

        private MotionEvent(long downTime, long eventTime, MotionEventActions action, float x, float y)
        {
            DownTime = downTime;
            EventTime = eventTime;
            Action = action;
            X = x;
            Y = y;
            RawX = x;
            RawY = y;
        }

        // A one-finger event at (x, y) in the coordinates of the view it is given to.
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent(downTime, eventTime, action, x, y);
        }

        public MotionEventActions Action { get; set; }
        public long DownTime { get; }
        public long EventTime { get; }
        public float RawX { get; }
        public float RawY { get; }
        public int PointerCount => 1;
        private float X;
        private float Y;

        public float GetX() { return X; }
        public float GetY() { return Y; }

        // Earlier positions of a move, oldest first, kept when the runner adds them.
        public void AddBatch(long eventTime, float x, float y, float pressure, float size, int metaState)
        {
            _History.Add(new[] { X, Y });
            X = x;
            Y = y;
        }
        public int HistorySize => _History.Count;
        public float GetHistoricalX(int pos) { return _History[pos][0]; }
        public float GetHistoricalY(int pos) { return _History[pos][1]; }

        // Moves the event into the coordinates of a child view.
        public void OffsetLocation(float deltaX, float deltaY)
        {
            X += deltaX;
            Y += deltaY;
        }
    }

    public enum Keycode { Back = 4 }

    public partial class KeyEvent
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
            EventTime = System.Environment.TickCount64;
        }

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public long EventTime { get; }
    }
}
