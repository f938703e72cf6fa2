// Stand-in for Mono.Android's Android.Widget FrameLayout and LinearLayout: children stacked on each other or
// in a row/column, measured and placed by their layout parameters (margins, weight, gravity); a frame draws its
// foreground over its children.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    internal static class LayoutHelper
    {
        internal static int Margin(ViewGroup.LayoutParams p, bool left)
        {
            var m = p as ViewGroup.MarginLayoutParams;
            return m == null ? 0 : (left ? m.LeftMargin : m.TopMargin);
        }

        internal static int MarginsH(ViewGroup.LayoutParams p)
        {
            var m = p as ViewGroup.MarginLayoutParams;
            return m == null ? 0 : m.LeftMargin + m.RightMargin;
        }

        internal static int MarginsV(ViewGroup.LayoutParams p)
        {
            var m = p as ViewGroup.MarginLayoutParams;
            return m == null ? 0 : m.TopMargin + m.BottomMargin;
        }

        // The size a view takes for a spec when it wants `size`.
        internal static int Resolve(int size, int spec)
        {
            int specSize = View.MeasureSpec.GetSize(spec);
            switch (View.MeasureSpec.GetMode(spec))
            {
                case MeasureSpecMode.Exactly: return specSize;
                case MeasureSpecMode.AtMost: return Math.Min(size, specSize);
            }
            return size;
        }

        // The offset of a child of `size` in `room` for the horizontal or vertical part of `gravity`
        // (none, unset or fill: at the start).
        internal static int Place(GravityFlags gravity, int room, int size, bool horizontal)
        {
            int g = (int)gravity & (horizontal ? 0x07 : 0x70);
            if (horizontal)
            {
                if (g == (int)GravityFlags.CenterHorizontal) return (room - size) / 2;
                if (g == (int)GravityFlags.Right) return room - size;
            }
            else
            {
                if (g == (int)GravityFlags.CenterVertical) return (room - size) / 2;
                if (g == (int)GravityFlags.Bottom) return room - size;
            }
            return 0;
        }

        // Measures the visible children of `g` on top of each other, each within the padding and its
        // margins; `w` and `h` are the largest child's size with its margins.
        internal static void MeasureStacked(ViewGroup g, int widthMeasureSpec, int heightMeasureSpec, out int w, out int h)
        {
            w = h = 0;
            for (int i = 0; i < g.ChildCount; i++)
            {
                var c = g.GetChildAt(i);
                if (c.Visibility == ViewStates.Gone) continue;
                var lp = c.LayoutParameters;
                c.Measure(ViewGroup.GetChildMeasureSpec(widthMeasureSpec, g.PaddingLeft + g.PaddingRight + MarginsH(lp), lp.Width),
                          ViewGroup.GetChildMeasureSpec(heightMeasureSpec, g.PaddingTop + g.PaddingBottom + MarginsV(lp), lp.Height));
                w = Math.Max(w, c.MeasuredWidth + MarginsH(lp));
                h = Math.Max(h, c.MeasuredHeight + MarginsV(lp));
            }
        }

        // Places the visible children of `g` within its padding by their margins and (in a frame) their gravity.
        internal static void LayoutStacked(ViewGroup g, int width, int height)
        {
            int roomW = width - g.PaddingLeft - g.PaddingRight;
            int roomH = height - g.PaddingTop - g.PaddingBottom;
            for (int i = 0; i < g.ChildCount; i++)
            {
                var c = g.GetChildAt(i);
                if (c.Visibility == ViewStates.Gone) continue;
                var lp = c.LayoutParameters;
                var gravity = (lp as FrameLayout.LayoutParams)?.Gravity ?? GravityFlags.NoGravity;
                int x = g.PaddingLeft + Margin(lp, true) + Place(gravity, roomW - MarginsH(lp), c.MeasuredWidth, true);
                int y = g.PaddingTop + Margin(lp, false) + Place(gravity, roomH - MarginsV(lp), c.MeasuredHeight, false);
                c.Layout(x, y, x + c.MeasuredWidth, y + c.MeasuredHeight);
            }
        }
    }

    public partial class FrameLayout
    {
        public FrameLayout(Context context) : base(context) { }
        protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams f) Gravity = f.Gravity;
            }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }

        internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p)
        {
            return p as LayoutParams ?? new LayoutParams(p);
        }

        // Whether gone children count when measuring; they are left out either way here.
        public void SetMeasureAllChildren(bool measureAll) { }

        // Drawn over the children, in the frame's bounds.
        public Drawable Foreground { get; set; }

        public override void OnDrawForeground(Canvas canvas)
        {
            if (Foreground == null) return;
            Foreground.Bounds = new Rect(0, 0, Width, Height);
            Foreground.Draw(canvas);
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Each child is measured once against the frame's spec, unlike Android's FrameLayout,
            // which measures children that match the parent again at the frame's final size when
            // its spec is not exact.
            LayoutHelper.MeasureStacked(this, widthMeasureSpec, heightMeasureSpec, out int w, out int h);
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            LayoutHelper.LayoutStacked(this, right - left, bottom - top);
        }
    }

    public partial class LinearLayout
    {
        public LinearLayout(Context context) : base(context) { }
        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams l) { Weight = l.Weight; Gravity = l.Gravity; }
            }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }

        private Orientation _Orientation = Orientation.Horizontal;
        public Orientation Orientation
        {
            get { return _Orientation; }
            set { _Orientation = value; RequestLayout(); }
        }

        public float WeightSum { get; set; } = -1f;
        /// <summary>
        /// This property is only stored: children of a horizontal layout are not lined up on their
        /// baselines, unlike Android, where that is the default.
        /// </summary>
        public bool BaselineAligned { get; set; } = true;

        internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return _Orientation == Orientation.Horizontal
                ? new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                : new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p)
        {
            return p as LayoutParams ?? new LayoutParams(p);
        }

        // Children one after the other along the orientation, each in the room the ones before it
        // left until a weighted one comes, the rest in the whole room; then what the layout's size
        // leaves over (more or less than nothing) is shared among the weighted ones.
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            bool vertical = _Orientation == Orientation.Vertical;
            int mainSpec = vertical ? heightMeasureSpec : widthMeasureSpec;
            int crossSpec = vertical ? widthMeasureSpec : heightMeasureSpec;
            int mainPad = vertical ? PaddingTop + PaddingBottom : PaddingLeft + PaddingRight;
            int crossPad = vertical ? PaddingLeft + PaddingRight : PaddingTop + PaddingBottom;
            var mainMode = View.MeasureSpec.GetMode(mainSpec);

            int used = 0, cross = 0, excessUsed = 0;
            float totalWeight = 0;
            bool skipped = false;
            for (int i = 0; i < ChildCount; i++)
            {
                var c = GetChildAt(i);
                if (c.Visibility == ViewStates.Gone) continue;
                var lp = c.LayoutParameters as LayoutParams ?? new LayoutParams(c.LayoutParameters);
                int mainMargins = vertical ? LayoutHelper.MarginsV(lp) : LayoutHelper.MarginsH(lp);
                int crossMargins = vertical ? LayoutHelper.MarginsH(lp) : LayoutHelper.MarginsV(lp);
                int mainWish = vertical ? lp.Height : lp.Width;
                int crossWish = vertical ? lp.Width : lp.Height;
                bool excessOnly = mainWish == 0 && lp.Weight > 0;
                totalWeight += lp.Weight;
                if (excessOnly && mainMode == MeasureSpecMode.Exactly)
                {
                    used += mainMargins;                                // measured when the room is shared
                    skipped = true;
                    continue;
                }
                int ms = GetChildMeasureSpec(mainSpec, mainPad + mainMargins + (totalWeight == 0 ? used : 0), excessOnly ? ViewGroup.LayoutParams.WrapContent : mainWish);
                int cs = GetChildMeasureSpec(crossSpec, crossPad + crossMargins, crossWish);
                if (vertical) c.Measure(cs, ms); else c.Measure(ms, cs);
                int measured = vertical ? c.MeasuredHeight : c.MeasuredWidth;
                if (excessOnly) excessUsed += measured;
                used += measured + mainMargins;
                cross = Math.Max(cross, (vertical ? c.MeasuredWidth : c.MeasuredHeight) + crossMargins);
            }

            // The suggested minimum width is never applied, neither to a horizontal layout's
            // length nor to a vertical one's cross size, unlike Android's LinearLayout, which
            // holds the width to it as it does the height.
            int mainSize = LayoutHelper.Resolve(Math.Max(used + mainPad, vertical ? SuggestedMinimumHeight : 0), mainSpec);
            int extra = mainSize - mainPad - used + excessUsed;
            if (skipped || extra != 0 && totalWeight > 0)
            {
                float weightLeft = WeightSum > 0 ? WeightSum : totalWeight;
                cross = 0;
                for (int i = 0; i < ChildCount; i++)
                {
                    var c = GetChildAt(i);
                    if (c.Visibility == ViewStates.Gone) continue;
                    var lp = c.LayoutParameters as LayoutParams ?? new LayoutParams(c.LayoutParameters);
                    int crossMargins = vertical ? LayoutHelper.MarginsH(lp) : LayoutHelper.MarginsV(lp);
                    if (lp.Weight > 0)
                    {
                        int share = (int)(lp.Weight * extra / weightLeft);
                        extra -= share;
                        weightLeft -= lp.Weight;
                        int size = Math.Max(0, ((vertical ? lp.Height : lp.Width) == 0 ? 0 : vertical ? c.MeasuredHeight : c.MeasuredWidth) + share);
                        int cs = GetChildMeasureSpec(crossSpec, crossPad + crossMargins, vertical ? lp.Width : lp.Height);
                        int ms = View.MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.Exactly);
                        if (vertical) c.Measure(cs, ms); else c.Measure(ms, cs);
                    }
                    cross = Math.Max(cross, (vertical ? c.MeasuredWidth : c.MeasuredHeight) + crossMargins);
                }
            }

            // Children that match the parent across are not measured again at the layout's final
            // cross size, unlike Android's LinearLayout, which does so when the cross spec is not
            // exact.
            int crossSize = LayoutHelper.Resolve(cross + crossPad, crossSpec);
            if (vertical) SetMeasuredDimension(crossSize, mainSize);
            else SetMeasuredDimension(mainSize, LayoutHelper.Resolve(Math.Max(cross + crossPad, SuggestedMinimumHeight), crossSpec));
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            bool vertical = _Orientation == Orientation.Vertical;
            int pos = vertical ? PaddingTop : PaddingLeft;
            int room = vertical ? right - left - PaddingLeft - PaddingRight : bottom - top - PaddingTop - PaddingBottom;
            for (int i = 0; i < ChildCount; i++)
            {
                var c = GetChildAt(i);
                if (c.Visibility == ViewStates.Gone) continue;
                var lp = c.LayoutParameters;
                var g = (lp as LayoutParams)?.Gravity ?? GravityFlags.NoGravity;
                if (vertical)
                {
                    pos += LayoutHelper.Margin(lp, false);
                    int x = PaddingLeft + LayoutHelper.Margin(lp, true) + LayoutHelper.Place(g, room - LayoutHelper.MarginsH(lp), c.MeasuredWidth, true);
                    c.Layout(x, pos, x + c.MeasuredWidth, pos + c.MeasuredHeight);
                    pos += c.MeasuredHeight + LayoutHelper.MarginsV(lp) - LayoutHelper.Margin(lp, false);
                }
                else
                {
                    pos += LayoutHelper.Margin(lp, true);
                    int y = PaddingTop + LayoutHelper.Margin(lp, false) + LayoutHelper.Place(g, room - LayoutHelper.MarginsV(lp), c.MeasuredHeight, false);
                    c.Layout(pos, y, pos + c.MeasuredWidth, y + c.MeasuredHeight);
                    pos += c.MeasuredWidth + LayoutHelper.MarginsH(lp) - LayoutHelper.Margin(lp, true);
                }
            }
        }
    }
}
