// Stand-in for Mono.Android's Android.Views GestureDetector and ScaleGestureDetector: gestures read from the
// touches the view is given (down, moves, up); a quick long move is a fling. One finger only, so no scaling.
using System;
using Android.Content;

namespace Android.Views
{
    public partial class GestureDetector : Java.Lang.Object
    {
        // Moves shorter than this (pixels) are a tap; flings are faster than the minimum (pixels per second).
        private const float TouchSlop = 16f;
        private const float MinFlingVelocity = 100f;

        public partial interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        private readonly IOnGestureListener _Listener;
        private MotionEvent _Down;
        private float _LastX, _LastY;
        private bool _Moved;

        public GestureDetector(Context context, IOnGestureListener listener) { _Listener = listener; }

        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    _Down = MotionEvent.Obtain(e.DownTime, e.EventTime, e.Action, e.GetX(), e.GetY(), 0);
                    _LastX = e.GetX();
                    _LastY = e.GetY();
                    _Moved = false;
                    return _Listener.OnDown(e);
                case MotionEventActions.Move:
                    if (_Down == null) return false;
                    if (!_Moved && Math.Abs(e.GetX() - _Down.GetX()) < TouchSlop && Math.Abs(e.GetY() - _Down.GetY()) < TouchSlop) return false;
                    _Moved = true;
                    float dx = _LastX - e.GetX(), dy = _LastY - e.GetY();
                    _LastX = e.GetX();
                    _LastY = e.GetY();
                    return _Listener.OnScroll(_Down, e, dx, dy);
                case MotionEventActions.Up:
                    if (_Down == null) return false;
                    var down = _Down;
                    _Down = null;
                    if (!_Moved && Math.Abs(e.GetX() - down.GetX()) < TouchSlop && Math.Abs(e.GetY() - down.GetY()) < TouchSlop)
                        return _Listener.OnSingleTapUp(e);
                    float seconds = Math.Max(1, e.EventTime - down.EventTime) / 1000f;
                    float vx = (e.GetX() - down.GetX()) / seconds, vy = (e.GetY() - down.GetY()) / seconds;
                    if (Math.Abs(vx) > MinFlingVelocity || Math.Abs(vy) > MinFlingVelocity)
                        return _Listener.OnFling(down, e, vx, vy);
                    return false;
                case MotionEventActions.Cancel:
                    _Down = null;
                    return false;
            }
            return false;
        }
    }

    public partial class ScaleGestureDetector : Java.Lang.Object
    {
        public partial interface IOnScaleGestureListener
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }

        // One finger never scales, so the listener is never called.
        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { }

        // The middle of the fingers and their distance; with one finger, where it is and no span.
        public float FocusX { get; private set; }
        public float FocusY { get; private set; }
        public float CurrentSpan => 0f;

        public bool OnTouchEvent(MotionEvent e)
        {
            FocusX = e.GetX();
            FocusY = e.GetY();
            return true;
        }
    }
}
