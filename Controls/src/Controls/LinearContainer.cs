/*
 * Acts as a horizontal container that reports one chosen child's baseline as its own, so
 * baseline-aligned parents line up with that child. Index selects the child, and the last child is
 * used when Index is -1 or out of range.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Controls
{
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
                    View child;
                    if (Index >= 0 && Index < ChildCount)
                    {
                        child = GetChildAt(Index);
                    }
                    else
                    {
                        child = GetChildAt(ChildCount - 1);
                    }
                    baseline = child.Baseline;
                    if (baseline != -1)
                    {
                        // A child baseline is relative to the child, so its Top is added to make
                        // it relative to this container; for example, baseline 20 at Top 6 gives
                        // 26. A value of -1 means the child has no baseline and is passed through
                        // unchanged.
                        baseline += child.Top;
                    }
                }
                return baseline;
            }
        }
    }
}
