// Stand-in for Mono.Android's Android.Views.ViewGroup: keeps its children in order with their layout
// parameters, measures them with Android's child-spec rule, draws them in their places, hands touches to the
// child under the finger.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public partial interface IViewParent
    {
        IViewParent Parent { get; }
    }

    public abstract partial class ViewGroup
    {
        private readonly List<View> _Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public partial class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams m) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom;
            }
        }

        // The parameters a child gets when none are given, and the conversion of foreign ones.
        internal virtual LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        }

        internal virtual LayoutParams GenerateLayoutParams(LayoutParams p)
        {
            return p;
        }

        // ---- children ----
        public int ChildCount => _Children.Count;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < _Children.Count ? _Children[index] : null;
        }

        public void AddView(View child) { AddView(child, -1); }

        public void AddView(View child, int index)
        {
            var p = child.LayoutParameters ?? GenerateDefaultLayoutParams();
            AddView(child, index, p);
        }

        public void AddView(View child, int width, int height)
        {
            var p = GenerateDefaultLayoutParams();
            p.Width = width;
            p.Height = height;
            AddView(child, -1, p);
        }

        public virtual void AddView(View child, LayoutParams @params) { AddView(child, -1, @params); }

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            // This stub throws a .NET InvalidOperationException. Under Mono.Android the same call
            // raises the Java IllegalStateException with this message.
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters = GenerateLayoutParams(@params ?? GenerateDefaultLayoutParams());
            // An index past the end appends the child in this stub. Android throws
            // IndexOutOfBoundsException for any index greater than the child count other than -1.
            if (index < 0 || index > _Children.Count) _Children.Add(child);
            else _Children.Insert(index, child);
            child.Parent = this;
            RequestLayout();
        }

        public virtual void RemoveView(View view)
        {
            if (view != null && _Children.Remove(view)) Detach(view);
        }

        public virtual void RemoveAllViews()
        {
            var old = _Children.ToArray();
            _Children.Clear();
            foreach (var v in old) Detach(v);
        }

        private void Detach(View view)
        {
            if (view.HasFocus) view.ClearFocus();
            view.Parent = null;
            RequestLayout();
            Detached(view);
        }

        // The view and the views under it are told they left the window.
        private static void Detached(View view)
        {
            if (view is ViewGroup g)
                foreach (var c in g._Children) Detached(c);
            view.OnDetachedFromWindow();
        }

        /// <summary>
        /// This stub ignores both setters. DrawChild always clips each child to its own bounds, and
        /// padding never clips. On Android, setClipChildren(false) lets children draw outside their
        /// bounds, and setClipToPadding(true) clips children to the group's padding.
        /// </summary>
        public void SetClipChildren(bool clipChildren) { }
        public void SetClipToPadding(bool clipToPadding) { }

        // ---- tree searches ----
        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (var c in _Children)
            {
                var v = c.FindViewTraversal(id);
                if (v != null) return v;
            }
            return null;
        }

        internal override void ForEachInTree(Action<View> action)
        {
            action(this);
            foreach (var c in _Children.ToArray()) c.ForEachInTree(action);
        }

        // ---- focus ----
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

        public override bool HasFocus => IsFocused || FocusedChild != null;

        // Before or after its children by its descendant focusability; blocked: only itself.
        internal override bool RequestFocusInTree()
        {
            switch (DescendantFocusability)
            {
                case DescendantFocusability.BlockDescendants:
                    return TakeFocus();
                case DescendantFocusability.AfterDescendants:
                    return ChildrenTakeFocus() || TakeFocus();
                default:
                    return TakeFocus() || ChildrenTakeFocus();
            }
        }

        private bool ChildrenTakeFocus()
        {
            foreach (var c in _Children.ToArray())
                if (c.Visibility == ViewStates.Visible && c.RequestFocusInTree()) return true;
            return false;
        }

        public View FocusedChild
        {
            get
            {
                foreach (var c in _Children)
                    if (c.HasFocus) return c;
                return null;
            }
        }

        public override View FindFocus()
        {
            if (IsFocused) return this;
            return FocusedChild?.FindFocus();
        }

        public override void ClearFocus()
        {
            base.ClearFocus();
            FocusedChild?.ClearFocus();
        }

        // ---- measuring ----
        protected void MeasureChildren(int widthMeasureSpec, int heightMeasureSpec)
        {
            foreach (var c in _Children)
                if (c.Visibility != ViewStates.Gone)
                    MeasureChild(c, widthMeasureSpec, heightMeasureSpec);
        }

        protected void MeasureChild(View child, int parentWidthMeasureSpec, int parentHeightMeasureSpec)
        {
            var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams();
            child.Measure(GetChildMeasureSpec(parentWidthMeasureSpec, PaddingLeft + PaddingRight, lp.Width),
                          GetChildMeasureSpec(parentHeightMeasureSpec, PaddingTop + PaddingBottom, lp.Height));
        }

        // The spec a child gets from its parent's spec, the parent's padding and the child's wish.
        public static int GetChildMeasureSpec(int spec, int padding, int childDimension)
        {
            var specMode = MeasureSpec.GetMode(spec);
            int size = Math.Max(0, MeasureSpec.GetSize(spec) - padding);
            if (childDimension >= 0) return MeasureSpec.MakeMeasureSpec(childDimension, MeasureSpecMode.Exactly);
            if (specMode == MeasureSpecMode.Unspecified) return MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            if (childDimension == LayoutParams.MatchParent) return MeasureSpec.MakeMeasureSpec(size, specMode);
            return MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.AtMost);
        }

        protected abstract override void OnLayout(bool changed, int l, int t, int r, int b);

        // ---- drawing ----
        // Each visible child draws at its place, clipped to its bounds and scrolled by its own
        // scrolling, on the canvas sized to it (as each view records into a canvas of its size).
        protected override void DispatchDraw(Android.Graphics.Canvas canvas)
        {
            foreach (var c in _Children.ToArray())
                if (c.Visibility == ViewStates.Visible) DrawChild(canvas, c, Android.OS.SystemClock.UptimeMillis());
        }

        protected virtual bool DrawChild(Android.Graphics.Canvas canvas, View child, long drawingTime)
        {
            canvas.Save();
            canvas.Translate(child.Left - child.ScrollX, child.Top - child.ScrollY);
            canvas.ClipRect(new Android.Graphics.RectF(child.ScrollX, child.ScrollY, child.ScrollX + child.Width, child.ScrollY + child.Height));
            var size = canvas.ViewSize;
            canvas.ViewSize = (child.Width, child.Height);
            child.Draw(canvas);
            canvas.ViewSize = size;
            canvas.Restore();
            return false;
        }

        // ---- touches ----
        public virtual bool OnInterceptTouchEvent(MotionEvent ev) { return false; }

        // The child that took the current gesture's first touch gets the rest of it, unless this
        // group intercepts it on the way; with no such child the group handles the gesture itself.
        private View _TouchTarget;
        private bool _OwnGesture;

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                _TouchTarget = null;
                _OwnGesture = OnInterceptTouchEvent(e);
                if (!_OwnGesture)
                {
                    float x = e.GetX(), y = e.GetY();
                    for (int i = _Children.Count - 1; i >= 0; i--)
                    {
                        var c = _Children[i];
                        if (c.Visibility != ViewStates.Visible || x < c.Left || x >= c.Right || y < c.Top || y >= c.Bottom) continue;
                        if (DispatchToChild(c, e)) { _TouchTarget = c; return true; }
                    }
                    _OwnGesture = true;
                }
                return base.DispatchTouchEvent(e);
            }
            if (_TouchTarget != null)
            {
                if (OnInterceptTouchEvent(e))
                {
                    var action = e.Action;
                    e.Action = MotionEventActions.Cancel;
                    DispatchToChild(_TouchTarget, e);
                    e.Action = action;
                    _TouchTarget = null;
                    _OwnGesture = true;
                    return true;
                }
                bool handled = DispatchToChild(_TouchTarget, e);
                if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel) _TouchTarget = null;
                return handled;
            }
            return _OwnGesture && base.DispatchTouchEvent(e);
        }

        private bool DispatchToChild(View c, MotionEvent e)
        {
            e.OffsetLocation(ScrollX - c.Left, ScrollY - c.Top);
            bool handled = c.DispatchTouchEvent(e);
            e.OffsetLocation(c.Left - ScrollX, c.Top - ScrollY);
            return handled;
        }
    }
}
