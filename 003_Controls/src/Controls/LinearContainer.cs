using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Controls
{
    /// <summary>
    /// Horizontal row whose reported baseline comes from one chosen child, so a parent aligning by
    /// baseline lines up on that child's text.
    /// </summary>
    public class LinearContainer : LinearLayout
    {
        private int Index;

        public LinearContainer(Context context, int index)
            : base(context)
        {
            Index = index;
            Orientation = Orientation.Horizontal;
        }

        public LinearContainer(Context context)
            : this(context, -1)
        {
        }

        public override int Baseline
        {
            get
            {
                int baseline = base.Baseline;
                if (ChildCount > 0)
                {
                    // An index of -1 or one past the last child falls back to the last child; with
                    // no children the layout's own baseline is kept.
                    if (Index >= 0 && Index < ChildCount)
                    {
                        baseline = GetChildAt(Index).Baseline;
                    }
                    else
                    {
                        baseline = GetChildAt(ChildCount - 1).Baseline;
                    }
                }
                return baseline;
            }
        }
    }
}
