// Stand-in for Mono.Android's Android.Graphics.Paint: the style and colour of drawing, handed on to SkiaSharp's SKPaint and SKFont.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1,
        FilterBitmap = 2,
        LinearText = 64,
    }

    public partial class Paint
    {
        /// <summary>Android's style names, mapped to Skia's.</summary>
        public sealed class Style
        {
            internal readonly SKPaintStyle Native;
            private Style(SKPaintStyle native) { Native = native; }
            public static readonly Style Fill = new Style(SKPaintStyle.Fill);
            public static readonly Style Stroke = new Style(SKPaintStyle.Stroke);
            public static readonly Style FillAndStroke = new Style(SKPaintStyle.StrokeAndFill);
        }

        public sealed class Cap
        {
            internal readonly SKStrokeCap Native;
            private Cap(SKStrokeCap native) { Native = native; }
            public static readonly Cap Butt = new Cap(SKStrokeCap.Butt);
            public static readonly Cap Round = new Cap(SKStrokeCap.Round);
        }

        public sealed class Join
        {
            internal readonly SKStrokeJoin Native;
            private Join(SKStrokeJoin native) { Native = native; }
            public static readonly Join Miter = new Join(SKStrokeJoin.Miter);
            public static readonly Join Round = new Join(SKStrokeJoin.Round);
        }

        /// <summary>Font metrics in pixels: the ascent is negative (above the baseline).</summary>
        public partial class FontMetrics : Java.Lang.Object
        {
            public float Ascent, Descent, Leading;
        }

        public partial class FontMetricsInt : Java.Lang.Object
        {
            public int Top, Ascent, Descent, Bottom, Leading;
        }

        internal readonly SKPaint Native = new SKPaint();
        private Typeface typeface;
        private float textSize = 12;
        private Cap cap = Cap.Butt;
        private Join join = Join.Miter;
        private Shader shader;
        private ColorFilter colorFilter;

        public Paint() { Native.Color = SKColors.Black; }

        public Paint(PaintFlags flags) : this()
        {
            Native.IsAntialias = (flags & PaintFlags.AntiAlias) != 0;
            FilterBitmap = (flags & PaintFlags.FilterBitmap) != 0;
        }

        /// <summary>Smooth sampling when bitmaps are scaled.</summary>
        internal bool FilterBitmap { get; private set; }

        public Color Color
        {
            get { return new Color((int)(uint)Native.Color); }
            set { Native.Color = new SKColor((uint)value.ToArgb()); }
        }

        public bool AntiAlias
        {
            get { return Native.IsAntialias; }
            set { Native.IsAntialias = value; }
        }

        public void SetStyle(Style style) { Native.Style = style.Native; }

        public float StrokeWidth
        {
            get { return Native.StrokeWidth; }
            set { Native.StrokeWidth = value; }
        }

        public Cap StrokeCap
        {
            get { return cap; }
            set { cap = value; Native.StrokeCap = value.Native; }
        }

        public Join StrokeJoin
        {
            get { return join; }
            set { join = value; Native.StrokeJoin = value.Native; }
        }

        public float TextSize
        {
            get { return textSize; }
            set { textSize = value; }
        }

        public Typeface SetTypeface(Typeface typeface)
        {
            this.typeface = typeface;
            return typeface;
        }

        public Shader SetShader(Shader shader)
        {
            this.shader = shader;
            Native.Shader = shader?.Native;
            return shader;
        }

        public ColorFilter SetColorFilter(ColorFilter filter)
        {
            colorFilter = filter;
            Native.ColorFilter = filter?.Native;
            return filter;
        }

        /// <summary>The font this paint's text is drawn and measured with.</summary>
        internal SKFont CreateFont()
        {
            var font = new SKFont((typeface ?? Typeface.Default).Native, textSize);
            font.Edging = Native.IsAntialias ? SKFontEdging.Antialias : SKFontEdging.Alias;
            if (typeface != null && typeface.FakeBold) font.Embolden = true;
            return font;
        }

        public float MeasureText(string text)
        {
            // A null text measures as empty here, where Android throws IllegalArgumentException.
            using (var font = CreateFont())
                return font.MeasureText(text ?? "");
        }

        /// <summary>The box of the glyphs of text[start..end), relative to the start of the baseline.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            using (var font = CreateFont())
            {
                // A start or end outside the text throws ArgumentOutOfRangeException from
                // Substring, where Android throws IndexOutOfBoundsException; a null text counts as
                // empty, where Android throws.
                font.MeasureText((text ?? "").Substring(start, end - start), out SKRect box, Native);
                bounds.Set((int)Math.Floor(box.Left), (int)Math.Floor(box.Top), (int)Math.Ceiling(box.Right), (int)Math.Ceiling(box.Bottom));
            }
        }

        public FontMetrics GetFontMetrics()
        {
            using (var font = CreateFont())
            {
                font.GetFontMetrics(out SKFontMetrics m);
                // Only Ascent, Descent and Leading exist and are filled here; Android's
                // FontMetrics also has Top and Bottom.
                return new FontMetrics { Ascent = m.Ascent, Descent = m.Descent, Leading = m.Leading };
            }
        }

        public FontMetricsInt GetFontMetricsInt()
        {
            using (var font = CreateFont())
            {
                font.GetFontMetrics(out SKFontMetrics m);
                return new FontMetricsInt
                {
                    Top = (int)Math.Floor(m.Top), Ascent = (int)Math.Round(m.Ascent), Descent = (int)Math.Round(m.Descent),
                    Bottom = (int)Math.Ceiling(m.Bottom), Leading = (int)Math.Round(m.Leading),
                };
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Native.Dispose();
            base.Dispose(disposing);
        }
    }
}
