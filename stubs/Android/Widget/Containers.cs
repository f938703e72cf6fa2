// Stand-in for Mono.Android's Android.Widget ScrollView, RelativeLayout, TableLayout and TableRow: containers
// that keep their children; a scroll view keeps its scroll offset within its child's height.
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public partial class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        // Whether a short child is stretched to the scroll view's height.
        public bool FillViewport { get; set; }

        // The child takes the height it wants (the scroll view shows part of it).
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var c = GetChildAt(0);
            int w = 0, h = 0;
            if (c != null && c.Visibility != ViewStates.Gone)
            {
                var lp = c.LayoutParameters;
                int ws = GetChildMeasureSpec(widthMeasureSpec, PaddingLeft + PaddingRight + LayoutHelper.MarginsH(lp), lp.Width);
                c.Measure(ws, MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
                w = c.MeasuredWidth + LayoutHelper.MarginsH(lp);
                h = c.MeasuredHeight + LayoutHelper.MarginsV(lp);
                int room = MeasureSpec.GetSize(heightMeasureSpec) - PaddingTop - PaddingBottom - LayoutHelper.MarginsV(lp);
                if (FillViewport && MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Unspecified && c.MeasuredHeight < room)
                    c.Measure(ws, MeasureSpec.MakeMeasureSpec(room, MeasureSpecMode.Exactly));
            }
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            var c = GetChildAt(0);
            if (c != null && c.Visibility != ViewStates.Gone)
            {
                int x = PaddingLeft + LayoutHelper.Margin(c.LayoutParameters, true);
                int y = PaddingTop + LayoutHelper.Margin(c.LayoutParameters, false);
                c.Layout(x, y, x + c.MeasuredWidth, y + c.MeasuredHeight);
            }
            ScrollTo(ScrollX, ScrollY);
        }

        private int MaxScroll
        {
            get
            {
                var c = GetChildAt(0);
                return c == null ? 0 : Math.Max(0, c.Height - (Height - PaddingTop - PaddingBottom));
            }
        }

        public override void ScrollTo(int x, int y)
        {
            // Android's ScrollView also clamps x to how much wider the child is than the view, but
            // this stub drops x, keeps horizontal scroll at 0 and clamps only y into 0..MaxScroll.
            base.ScrollTo(0, Math.Max(0, Math.Min(MaxScroll, y)));
        }

        // How far to scroll so that `rect` (in the child's coordinates) is on the screen: down when it
        // reaches below the bottom edge, up when it starts above the top, by no more than can be scrolled.
        protected int ComputeScrollDeltaToGetChildRectOnScreen(Rect rect)
        {
            int height = Height - PaddingTop - PaddingBottom;
            int screenTop = ScrollY;
            int screenBottom = screenTop + height;
            if (rect.Bottom > screenBottom && rect.Top > screenTop)
            {
                int delta = rect.Height() > height ? rect.Top - screenTop : rect.Bottom - screenBottom;
                return Math.Min(delta, MaxScroll - ScrollY);
            }
            if (rect.Top < screenTop && rect.Bottom < screenBottom)
            {
                int delta = rect.Height() > height ? -(screenBottom - rect.Bottom) : -(screenTop - rect.Top);
                return Math.Max(delta, -ScrollY);
            }
            return 0;
        }
    }

    // Children placed at the top left of the layout (the app sets no placement rules).
    public partial class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }

        internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p)
        {
            return p as LayoutParams ?? new LayoutParams(p);
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            LayoutHelper.MeasureStacked(this, widthMeasureSpec, heightMeasureSpec, out int w, out int h);
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            // Android's RelativeLayout places each child by its layout rules, such as below or
            // alignParentRight, but these LayoutParams hold no rules, so placement is left to the
            // stacking helper.
            LayoutHelper.LayoutStacked(this, right - left, bottom - top);
        }
    }

    // A column of rows.
    public partial class TableLayout : LinearLayout
    {
        /// <summary>
        /// Android's TableLayout sizes columns across all rows so that cells line up, but this stub
        /// is only a vertical LinearLayout, so each row sizes its cells alone.
        /// </summary>
        public TableLayout(Context context) : base(context) { Orientation = Orientation.Vertical; }
        protected TableLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    // A row of cells.
    public partial class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { Orientation = Orientation.Horizontal; }
        protected TableRow(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace Android.Widget
{
    // Children at the top left, each at its own size.
    public partial class AbsoluteLayout : ViewGroup
    {
        public AbsoluteLayout(Context context) : base(context) { }
        protected AbsoluteLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            MeasureChildren(widthMeasureSpec, heightMeasureSpec);
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            for (int i = 0; i < ChildCount; i++)
            {
                var c = GetChildAt(i);
                // Android's AbsoluteLayout puts each child at the x and y of its layout params,
                // but this stub puts every child at the padding corner.
                if (c.Visibility != ViewStates.Gone) c.Layout(PaddingLeft, PaddingTop, PaddingLeft + c.MeasuredWidth, PaddingTop + c.MeasuredHeight);
            }
        }
    }
}
