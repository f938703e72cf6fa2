/*
 * Draws text into a rectangle with a chosen horizontal and vertical placement, either as one line
 * measured by its glyph bounds or as a block of lines measured by font metrics. Both single-line
 * overloads share the same placement rules; the Rect version works in integer pixels and the RectF
 * version in floats. DrawCenteredText is a shortcut that centres on both axes, and DrawTextBlock
 * stacks lines one line height apart.
 */
using System;

using Android.Graphics;

namespace UI
{
    public static class CanvasExtensions
    {
        /// <summary>
        /// Left, Center and Right share the values 0, 1 and 2 with Top, Center and Bottom, which is
        /// what the two casts below rely on.
        /// </summary>
        public enum Align { Left = 0, Center, Right };
        public enum VAlign { Top = 0, Center, Bottom };

        /// <summary>
        /// Maps through the underlying integer, so Top, Center and Bottom become Left, Center and
        /// Right.
        /// </summary>
        public static Align ToAlign(this VAlign vertical)
        {
            return (Align)((int)vertical);
        }

        public static VAlign ToVAlign(this Align horizontal)
        {
            return (VAlign)((int)horizontal);
        }

        /// <summary>
        /// Places the text by its tight glyph bounds, not its advance width; for the vertical
        /// argument Align.Right puts the baseline at the bottom. Example: area (0,0,100,40), text
        /// 30 wide with bounds top -10 and bottom 3 gives ascent 10, and centring both ways puts it
        /// at left (100-30)/2 = 35 and baseline 0+20+5 = 25.
        /// </summary>
        public static void DrawText(this Canvas canvas, string text, Rect area, Paint paint, Align vertical, Align horizontal)
        {
            Rect tb = new Rect();
            paint.GetTextBounds(text, 0, text.Length, tb);
            int width = tb.Width();
            // GetTextBounds reports Top relative to the baseline, so it is negative for text above
            // the line and is negated to get a positive ascent.
            int ascent = -tb.Top;
            int descent = tb.Bottom;
            int left = area.Left;
            if (horizontal == Align.Center)
                left = area.Left + (area.Width() - width) / 2;
            else if (horizontal == Align.Right)
                left = area.Right - width - descent;
            // The default baseline sits one ascent below the top, so the tallest glyph touches the
            // top edge.
            int baseline = area.Top + ascent;
            if (vertical == Align.Center)
                baseline = area.Top + area.Height() / 2 + ascent / 2;
            else if (vertical == Align.Right)
                baseline = area.Bottom - descent;
            canvas.DrawText(text, left, baseline, paint);
        }

        /// <summary>
        /// Same placement as the Rect overload, but area sizes are floats, so centring keeps
        /// fractional pixels; ascent/2 is still integer division.
        /// </summary>
        public static void DrawText(this Canvas canvas, string text, RectF area, Paint paint, Align vertical, Align horizontal)
        {
            Rect tb = new Rect();
            paint.GetTextBounds(text, 0, text.Length, tb);
            int width = tb.Width();
            int ascent = -tb.Top;
            int descent = tb.Bottom;
            float left = area.Left;
            if (horizontal == Align.Center)
                left = area.Left + (area.Width() - width) / 2;
            else if (horizontal == Align.Right)
                left = area.Right - width- descent;
            float baseline = area.Top + ascent;
            if (vertical == Align.Center)
                baseline = area.Top + area.Height() / 2 + ascent / 2;
            else if (vertical == Align.Right)
                baseline = area.Bottom - descent;
            canvas.DrawText(text, left, baseline, paint);
        }

        public static void DrawCenteredText(this Canvas canvas, string text, Rect area, Paint paint)
        {
            canvas.DrawText(text, area, paint, Align.Center, Align.Center);
        }

        /// <summary>
        /// Literal backslash escapes in the text become real line breaks, and CRLF is folded to LF,
        /// before the text is split into lines. Example: three lines with a line height of 20 in
        /// area top 0, bottom 100: Center gives top 50-30 = 20 and Bottom gives 100-60 = 40.
        /// </summary>
        public static void DrawTextBlock(this Canvas canvas, string text, Rect area, Paint paint, VAlign vertical, Align horizontal)
        {
            text = text.Replace("\\n", "\n");
            text = text.Replace("\\r", "\r");
            text = text.Replace("\\\\", "\\");
            text = text.Replace("\r\n", "\n");
            string[] lines = text.Split('\n');
            Paint.FontMetrics fm = paint.GetFontMetrics();
            // Font metrics Ascent is negative, so Descent minus Ascent plus Leading gives the
            // positive distance between baselines.
            int line_height = (int)(fm.Descent - fm.Ascent + fm.Leading);
            int descent = (int)fm.Descent;
            int top = area.Top;
            if (vertical == VAlign.Center)
                top = area.CenterY() - lines.Length * line_height / 2;
            else if (vertical == VAlign.Bottom)
                top = area.Bottom - lines.Length * line_height;
            foreach (var line in lines)
            {
                int width = (int)paint.MeasureText(line);
                int left = area.Left;
                if (horizontal == Align.Center)
                    left = area.CenterX() - width / 2;
                else if (horizontal == Align.Right)
                    left = area.Right - width;
                // The top is advanced before drawing, so each line is drawn with its baseline one
                // descent above the bottom of its own slot.
                top += line_height;
                canvas.DrawText(line, left, top - descent, paint);
            }
        }
    }
}
