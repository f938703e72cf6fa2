/*
 * Rectangle helpers for layout: FindPosition sizes a source rectangle to fit or fill a bounds
 * rectangle and then places it at one of nine anchor positions, and Inflate grows or shrinks a
 * rectangle evenly on each side. Both return new Rect objects and leave their inputs unchanged.
 */
using System;

using Android.Graphics;

namespace UI
{
    using PositionType = Common.Setup.Image.PositionType;

    using Math = Java.Lang.Math;

    public static class RectExtensions
    {
        // Fits a rectangle inside another one, by scaling it. 
        // Can also scale to fill the rectangle, specify 'position' to determine justification
        public static Rect FindPosition(this Rect src, Rect bounds, bool fit = true, bool fill = false, PositionType position = PositionType.Center)
        {
            int width = src.Width();
            int height = src.Height();
            if (fit)
            {
                float scale_w = (float)bounds.Width() / width;
                float scale_h = (float)bounds.Height() / height;
                float scale = Math.Min(scale_w, scale_h);
                // Ceil rounds up, so the scaled size may overshoot the bounds by up to one pixel
                // rather than leave a gap.
                width = (int)Math.Ceil(width * scale);
                height = (int)Math.Ceil(height * scale);
            }
            else if (fill)
            {
                width = bounds.Width();
                height = bounds.Height();
            }

            // Positions not listed in the switch leave left and top at 0, which is absolute and
            // not relative to bounds.
            int left = 0, top = 0;
            switch (position)
            {
                case PositionType.TopLeft:
                    left = bounds.Left;
                    top = bounds.Top;
                    break;
                case PositionType.Left:
                    left = bounds.Left;
                    top = bounds.Top + (bounds.Height() - height) / 2;
                    break;
                case PositionType.BottomLeft:
                    left = bounds.Left;
                    top = bounds.Top + (bounds.Height() - height);
                    break;
                case PositionType.Top:
                    left = bounds.Left + (bounds.Width() - width) / 2;
                    top = bounds.Top;
                    break;
                case PositionType.Center:
                    left = bounds.Left + (bounds.Width() - width) / 2;
                    top = bounds.Top + (bounds.Height() - height) / 2;
                    break;
                case PositionType.Bottom:
                    left = bounds.Left + (bounds.Width() - width) / 2;
                    top = bounds.Top + (bounds.Height() - height);
                    break;
                case PositionType.TopRight:
                    left = bounds.Left + (bounds.Width() - width);
                    top = bounds.Top;
                    break;
                case PositionType.Right:
                    left = bounds.Left + (bounds.Width() - width);
                    top = bounds.Top + (bounds.Height() - height) / 2;
                    break;
                case PositionType.BottomRight:
                    left = bounds.Left + (bounds.Width() - width);
                    top = bounds.Top + (bounds.Height() - height);
                    break;
            }

            return new Rect(left, top, left + width, top + height);
        }

        // Shrinks or expands a rect
        public static Rect Inflate(this Rect input, int x, int y)
        {
            // Positive x and y grow the rect on every side and negative values shrink it; for
            // example, Inflate(2,0) on (10,10,20,20) gives (8,10,22,20).
            return new Rect(input.Left - x, input.Top - y, input.Right + x, input.Bottom + y);
        }
    }
}
