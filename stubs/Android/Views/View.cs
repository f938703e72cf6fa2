// Stand-in for Mono.Android's Android.Views.View: a view keeps its state, parent, layout parameters and
// listeners. Measure/Layout give plain sizes, Draw runs the view's own drawing and its children's,
// PerformClick/PerformLongClick raise the listeners.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 0x40000000,
        AtMost = unchecked((int)0x80000000),
        Mask = unchecked((int)0xC0000000),
    }

    public partial class View
    {
        public const int NoId = -1;

        public View(Context context) { Context = context; }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context Context { get; private set; }
        public Android.Content.Res.Resources Resources => Context?.Resources;

        // ---- identity and plain state ----
        public virtual int Id { get; set; } = NoId;
        public Java.Lang.Object Tag { get; set; }

        public IViewParent Parent { get; internal set; }

        private ViewStates _Visibility = ViewStates.Visible;
        public virtual ViewStates Visibility
        {
            get { return _Visibility; }
            set
            {
                if (_Visibility == value) return;
                _Visibility = value;
                if (value != ViewStates.Visible && HasFocus) ClearFocus();
                RequestLayout();
            }
        }

        private bool _Enabled = true;
        public virtual bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; RefreshDrawableState(); }
        }

        private bool _Clickable;
        public virtual bool Clickable { get { return _Clickable; } set { _Clickable = value; } }
        private bool _LongClickable;
        public virtual bool LongClickable { get { return _LongClickable; } set { _LongClickable = value; } }
        private bool _Focusable;
        public virtual bool Focusable { get { return _Focusable; } set { _Focusable = value; } }
        private bool _FocusableInTouchMode;
        public virtual bool FocusableInTouchMode
        {
            get { return _FocusableInTouchMode; }
            set { _FocusableInTouchMode = value; if (value) _Focusable = true; }
        }

        public string ContentDescription { get; set; }

        // ---- layout parameters, padding, sizes ----
        private ViewGroup.LayoutParams _LayoutParameters;
        public virtual ViewGroup.LayoutParams LayoutParameters
        {
            get { return _LayoutParameters; }
            set { _LayoutParameters = value; RequestLayout(); }
        }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public virtual void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom;
            RequestLayout();
        }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;

        // ---- position on the screen and scrolling ----
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }
        public virtual void ScrollTo(int x, int y) { ScrollX = x; ScrollY = y; }
        public float GetX() { return Left; }
        public float GetY() { return Top; }
        public void ScrollBy(int x, int y) { ScrollTo(ScrollX + x, ScrollY + y); }

        // The view's top-left corner in its window: its place in each parent, less the parents' scrolling.
        public void GetLocationInWindow(int[] location)
        {
            int x = 0, y = 0;
            View v = this;
            while (v.Parent is View p)
            {
                x += v.Left - p.ScrollX;
                y += v.Top - p.ScrollY;
                v = p;
            }
            location[0] = x;
            location[1] = y;
        }

        // As in the window, moved by where the window's top view sits on the screen.
        public void GetLocationOnScreen(int[] location)
        {
            GetLocationInWindow(location);
            var root = RootView;
            location[0] += root.Left;
            location[1] += root.Top;
        }

        internal int[] LocationOnScreen()
        {
            var l = new int[2];
            GetLocationOnScreen(l);
            return l;
        }

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }

        // As on Android, the suggested minimum reads the view's own field, not the overridable getter.
        private int minHeight;
        public virtual int MinimumHeight { get { return minHeight; } private set { minHeight = value; } }
        protected virtual int SuggestedMinimumHeight => minHeight;

        // The offset of the text baseline from the view's top, or -1 for a view without text.
        public virtual int Baseline => -1;

        public bool VerticalScrollBarEnabled { get; set; }

        // ---- background and colours as given ----
        private Drawable _Background;
        public virtual Drawable Background
        {
            get { return _Background; }
            set { _Background = value; Invalidate(); }
        }
        public Color? BackgroundColor { get; private set; }
        public int BackgroundResource { get; private set; }
        public virtual void SetBackgroundColor(Color color) { BackgroundColor = color; Invalidate(); }
        public virtual void SetBackgroundResource(int resid) { BackgroundResource = resid; Invalidate(); }

        // ---- measuring and laying out ----
        public static partial class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode)
            {
                return (size & ~(int)MeasureSpecMode.Mask) | ((int)mode & (int)MeasureSpecMode.Mask);
            }
            public static MeasureSpecMode GetMode(int measureSpec) { return (MeasureSpecMode)(measureSpec & (int)MeasureSpecMode.Mask); }
            public static int GetSize(int measureSpec) { return measureSpec & ~(int)MeasureSpecMode.Mask; }
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(GetDefaultSize(0, widthMeasureSpec),
                                 GetDefaultSize(SuggestedMinimumHeight, heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        // Takes a content of `w` x `h` with the padding around it, at least the minimum height, as the specs allow.
        internal void SetMeasuredContent(int w, int h, int widthMeasureSpec, int heightMeasureSpec)
        {
            w += PaddingLeft + PaddingRight;
            h = Math.Max(h + PaddingTop + PaddingBottom, SuggestedMinimumHeight);
            SetMeasuredDimension(Android.Widget.LayoutHelper.Resolve(w, widthMeasureSpec), Android.Widget.LayoutHelper.Resolve(h, heightMeasureSpec));
        }

        public static int GetDefaultSize(int size, int measureSpec)
        {
            switch (MeasureSpec.GetMode(measureSpec))
            {
                case MeasureSpecMode.AtMost:
                case MeasureSpecMode.Exactly:
                    return MeasureSpec.GetSize(measureSpec);
            }
            return size;
        }

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            int oldL = Left, oldT = Top, oldR = Right, oldB = Bottom;
            Left = l; Top = t; Right = r; Bottom = b;
            OnLayout(changed, l, t, r, b);
            LayoutChange?.Invoke(this, new LayoutChangeEventArgs(l, t, r, b, oldL, oldT, oldR, oldB));
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        public virtual void RequestLayout()
        {
            (Parent as View)?.RequestLayout();
        }

        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        public partial class LayoutChangeEventArgs : EventArgs
        {
            public LayoutChangeEventArgs(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                Left = left; Top = top; Right = right; Bottom = bottom;
                OldLeft = oldLeft; OldTop = oldTop; OldRight = oldRight; OldBottom = oldBottom;
            }
            public int Left { get; }
            public int Top { get; }
            public int Right { get; }
            public int Bottom { get; }
            public int OldLeft { get; }
            public int OldTop { get; }
            public int OldRight { get; }
            public int OldBottom { get; }
        }

        // ---- drawing: the host draws each frame onto a canvas that reaches no screen ----
        public virtual void Invalidate() { }
        public void PostInvalidate() { Invalidate(); }

        // As Android's draw pass: the view's own drawing, then its children, then its foreground
        // (widgets draw no pixels of their own).
        public virtual void Draw(Canvas canvas)
        {
            OnDraw(canvas);
            DispatchDraw(canvas);
            OnDrawForeground(canvas);
        }
        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void DispatchDraw(Canvas canvas) { }
        public virtual void OnDrawForeground(Canvas canvas) { }
        public virtual void RefreshDrawableState() { }

        // A list marks its checked rows activated; a selected view is marked by its widget.
        public bool Activated { get; set; }
        public bool Selected { get; set; }

        // ---- tree ----
        public View RootView
        {
            get
            {
                View v = this;
                while (v.Parent is View p) v = p;
                return v;
            }
        }

        public View FindViewById(int id)
        {
            if (id == NoId) return null;
            return FindViewTraversal(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return FindViewById(id) as T;
        }

        internal virtual View FindViewTraversal(int id)
        {
            return Id == id ? this : null;
        }

        // The window whose top view this is (set on a window's decor view).
        internal Window OwnerWindow { get; set; }

        // The token of the window the view is shown in; null while it is in none.
        public Android.OS.IBinder WindowToken => RootView.OwnerWindow?.Token;

        // ---- the UI thread ----
        private static Android.OS.Handler _UiHandler;
        private static Android.OS.Handler UiHandler => _UiHandler ??= new Android.OS.Handler(Android.OS.Looper.MainLooper);

        public bool Post(Action action) { return UiHandler.Post(action); }
        public bool PostDelayed(Action action, long delayMillis) { return UiHandler.PostDelayed(action, delayMillis); }

        // Calls the action for this view and every view below it.
        internal virtual void ForEachInTree(Action<View> action)
        {
            action(this);
        }

        // ---- focus ----
        public bool IsFocused { get; private set; }
        public virtual bool HasFocus => IsFocused;

        public bool RequestFocus()
        {
            return Visibility == ViewStates.Visible && RequestFocusInTree();
        }

        // A group may hand the focus on to its children (ViewGroup).
        internal virtual bool RequestFocusInTree()
        {
            return TakeFocus();
        }

        // The view takes the focus from whichever view of its window has it.
        internal bool TakeFocus()
        {
            var direction = FocusSearchDirection.Down;
            if (!Focusable || !Enabled || Visibility != ViewStates.Visible) return false;
            if (IsFocused) return true;
            View focused = RootView.FindFocus();
            focused?.ChangeFocus(false, direction);
            ChangeFocus(true, direction);
            return true;
        }

        public bool RequestFocusFromTouch()
        {
            return RequestFocus();
        }

        public virtual void ClearFocus()
        {
            if (IsFocused) ChangeFocus(false, FocusSearchDirection.Down);
        }

        public virtual View FindFocus()
        {
            return IsFocused ? this : null;
        }

        private void ChangeFocus(bool gained, FocusSearchDirection direction)
        {
            IsFocused = gained;
            OnFocusChanged(gained, direction, null);
            FocusChange?.Invoke(this, new FocusChangeEventArgs(gained));
        }

        // A view taken out of the tree (its window closed, or removed from its parent).
        protected internal virtual void OnDetachedFromWindow() { }
        protected virtual void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect) { }

        // ---- animation ----
        public Android.Views.Animations.Animation Animation { get; internal set; }

        public void StartAnimation(Android.Views.Animations.Animation animation)
        {
            Animation = animation;
            animation.Start(this);
        }

        // ---- saved state: nothing beyond what the view keeps ----
        protected virtual Android.OS.IParcelable OnSaveInstanceState() { return null; }
        protected virtual void OnRestoreInstanceState(Android.OS.IParcelable state) { }

        // ---- listeners and events ----
        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public partial interface IOnLongClickListener { bool OnLongClick(View v); }
        public partial interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        private IOnLongClickListener _OnLongClickListener;

        public void SetOnLongClickListener(IOnLongClickListener l) { _OnLongClickListener = l; if (l != null) LongClickable = true; }

        public bool HasOnClickListeners => Click != null;

        // Presses the view: raises its click listener and Click event; false if nothing listens.
        public virtual bool PerformClick()
        {
            bool handled = false;
            if (Click != null) { Click(this, EventArgs.Empty); handled = true; }
            return handled;
        }

        // A long press: the listener first, then the LongClick event (handled unless a handler says not).
        public virtual bool PerformLongClick()
        {
            if (_OnLongClickListener != null && _OnLongClickListener.OnLongClick(this)) return true;
            if (LongClick != null)
            {
                var args = new LongClickEventArgs(true);
                LongClick(this, args);
                if (args.Handled) return true;
            }
            return false;
        }

        public partial class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public partial class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public partial class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }

        // A touch reaches the touch listener and Touch event first, then OnTouchEvent.
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (Enabled && Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled) return true;
            }
            return OnTouchEvent(e);
        }

        // A tap on a clickable view ends in a click when the finger is lifted.
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Enabled) return Clickable || LongClickable;
            if (Clickable || LongClickable || HasOnClickListeners)
            {
                // The first tap on a view that takes the focus by touch only focuses it.
                if (e.Action == MotionEventActions.Up && !(FocusableInTouchMode && !IsFocused && RequestFocus())) PerformClick();
                return true;
            }
            return false;
        }

    }
}
