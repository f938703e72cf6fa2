// Stand-in for Mono.Android's Android.Text TextPaint, Layout and StaticLayout: text broken into lines that fit
// a width, measured and drawn with the paint (onto SkiaSharp through the graphics stand-in).
using System;
using System.Collections.Generic;
using Android.Graphics;

namespace Android.Text
{
    public partial class TextPaint : Paint
    {
        public TextPaint(PaintFlags flags) : base(flags) { }
    }

    public abstract partial class Layout : Java.Lang.Object
    {
        public sealed partial class Alignment : Java.Lang.Object
        {
            private Alignment() { }
            public static readonly Alignment AlignNormal = new Alignment();
            public static readonly Alignment AlignOpposite = new Alignment();
            public static readonly Alignment AlignCenter = new Alignment();
        }

        protected readonly string Text;
        protected readonly TextPaint Paint;
        protected readonly int Width;
        protected readonly Alignment Align;
        protected readonly List<(int Start, int End)> Lines = new List<(int, int)>();
        private readonly float _SpacingMult, _SpacingAdd;
        private readonly bool _IncludePad;

        protected Layout(string text, TextPaint paint, int width, Alignment align, float spacingMult, float spacingAdd, bool includePad)
        {
            Text = text ?? "";
            Paint = paint;
            Width = width;
            Align = align;
            _SpacingMult = spacingMult;
            _SpacingAdd = spacingAdd;
            _IncludePad = includePad;
        }

        // The width of the text on one line, the widest of its paragraphs.
        public static float GetDesiredWidth(string source, TextPaint paint)
        {
            float w = 0;
            foreach (var line in (source ?? "").Split('\n'))
                w = Math.Max(w, paint.MeasureText(line));
            return w;
        }

        private int LineHeight
        {
            get
            {
                var fm = Paint.GetFontMetricsInt();
                int h = _IncludePad ? fm.Bottom - fm.Top : fm.Descent - fm.Ascent;
                return (int)Math.Round(h * _SpacingMult + _SpacingAdd);
            }
        }

        // The y of the line's baseline from the layout's top.
        public int GetLineBaseline(int line)
        {
            var fm = Paint.GetFontMetricsInt();
            int top = _IncludePad ? fm.Top : fm.Ascent;
            return line * LineHeight - top;
        }

        // Draws each line at its baseline, placed by the alignment within the width.
        public void Draw(Canvas canvas)
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                var (start, end) = Lines[i];
                string line = Text.Substring(start, end - start).TrimEnd('\n');
                float room = Width - Paint.MeasureText(line);
                float x = Align == Alignment.AlignCenter ? room / 2 : Align == Alignment.AlignOpposite ? room : 0;
                canvas.DrawText(line, x, GetLineBaseline(i), Paint);
            }
        }
    }

    public partial class StaticLayout : Layout
    {
        // Breaks the text at line feeds, and at spaces (or anywhere, for a word too long) where a line would pass the width.
        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
            : base(source, paint, width, align, spacingmult, spacingadd, includepad)
        {
            int start = 0;
            while (start < Text.Length)
            {
                int nl = Text.IndexOf('\n', start);
                int paraEnd = nl < 0 ? Text.Length : nl;
                int end = start;
                while (end < paraEnd && Paint.MeasureText(Text.Substring(start, end + 1 - start)) <= width) end++;
                if (end < paraEnd)
                {
                    int space = Text.LastIndexOf(' ', end, end - start);
                    if (space > start) end = space + 1;
                    else if (end == start) end = start + 1;
                }
                else if (nl >= 0) end = nl + 1;
                Lines.Add((start, end));
                start = end;
            }
            if (Lines.Count == 0) Lines.Add((0, 0));
        }
    }
}
