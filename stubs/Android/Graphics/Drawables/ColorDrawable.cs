// Stand-in for Mono.Android's ColorDrawable, ShapeDrawable, LayerDrawable and GradientDrawable: drawables that keep what they are given and draw it into their bounds.
using System;
using Android.Graphics.Drawables.Shapes;
using SkiaSharp;

namespace Android.Graphics.Drawables
{
    public partial class ColorDrawable : Drawable
    {
        private Color Color;

        public ColorDrawable(Color color) { Color = color; }

        public override int Opacity { get { return Color.A == 255 ? (int)Format.Opaque : Color.A == 0 ? (int)Format.Transparent : (int)Format.Translucent; } }

        public override void Draw(Canvas canvas)
        {
            using (var paint = new Paint { Color = Color })
                canvas.DrawRect(Bounds, paint);
        }

        /// <summary>
        /// The given alpha replaces the colour's own, so Opacity and a later SetAlpha see it;
        /// Android keeps the base colour and scales its alpha by the given one.
        /// </summary>
        public override void SetAlpha(int alpha) { Color = Color.Argb(alpha, Color.R, Color.G, Color.B); }
        /// <summary>
        /// Ignored here; Android's ColorDrawable draws through the filter.
        /// </summary>
        public override void SetColorFilter(ColorFilter colorFilter) { }
    }

    /// <summary>Draws its shape, sized to the bounds, with its paint.</summary>
    public partial class ShapeDrawable : Drawable
    {
        private readonly Shape Shape;

        public ShapeDrawable(Shape s) { Shape = s; }

        public Paint Paint { get; } = new Paint();

        public override int Opacity { get { return (int)Format.Translucent; } }

        public override void Draw(Canvas canvas)
        {
            if (Shape == null)
            {
                canvas.DrawRect(Bounds, Paint);
                return;
            }
            Shape.Resize(Bounds.Width(), Bounds.Height());
            canvas.Save();
            canvas.Translate(Bounds.Left, Bounds.Top);
            Shape.Draw(canvas, Paint);
            canvas.Restore();
        }

        /// <summary>
        /// The alpha is written into Paint.Color and the paint's own alpha is lost; Android stores
        /// it apart and only scales the paint's alpha while drawing.
        /// </summary>
        public override void SetAlpha(int alpha) { var c = Paint.Color; Paint.Color = Color.Argb(alpha, c.R, c.G, c.B); }
        public override void SetColorFilter(ColorFilter colorFilter) { Paint.SetColorFilter(colorFilter); }
    }

    /// <summary>Draws its layers in order, each in the full bounds.</summary>
    public partial class LayerDrawable : Drawable
    {
        private readonly Drawable[] layers;

        public LayerDrawable(Drawable[] layers) { this.layers = (Drawable[])layers.Clone(); }

        public override int Opacity { get { return (int)Format.Translucent; } }

        public override void Draw(Canvas canvas)
        {
            foreach (var layer in layers)
            {
                if (layer == null) continue;
                layer.Bounds = Bounds;
                layer.Draw(canvas);
            }
        }

        public override void SetAlpha(int alpha) { foreach (var layer in layers) layer?.SetAlpha(alpha); }
        public override void SetColorFilter(ColorFilter colorFilter) { foreach (var layer in layers) layer?.SetColorFilter(colorFilter); }
    }

    /// <summary>A linear gradient over its colours in one of eight directions, with optional rounded corners and stroke.</summary>
    public partial class GradientDrawable : Drawable
    {
        public sealed class Orientation
        {
            internal readonly float X0, Y0, X1, Y1;
            private Orientation(float x0, float y0, float x1, float y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public static readonly Orientation TopBottom = new Orientation(0, 0, 0, 1);
            public static readonly Orientation TrBl = new Orientation(1, 0, 0, 1);
            public static readonly Orientation RightLeft = new Orientation(1, 0, 0, 0);
            public static readonly Orientation BrTl = new Orientation(1, 1, 0, 0);
            public static readonly Orientation BottomTop = new Orientation(0, 1, 0, 0);
            public static readonly Orientation BlTr = new Orientation(0, 1, 1, 0);
            public static readonly Orientation LeftRight = new Orientation(0, 0, 1, 0);
            public static readonly Orientation TlBr = new Orientation(0, 0, 1, 1);
        }

        private readonly Orientation orientation;
        private readonly int[] colors;
        private float cornerRadius;
        private int strokeWidth;
        private Color strokeColor;
        private int alpha = 255;

        public GradientDrawable(Orientation orientation, int[] colors)
        {
            this.orientation = orientation;
            this.colors = (int[])colors.Clone();
        }

        public void SetCornerRadius(float radius) { cornerRadius = radius; }
        public void SetStroke(int width, Color color) { strokeWidth = width; strokeColor = color; }

        public override int Opacity { get { return (int)Format.Translucent; } }

        public override void Draw(Canvas canvas)
        {
            var r = new SKRect(Bounds.Left, Bounds.Top, Bounds.Right, Bounds.Bottom);
            var start = new SKPoint(r.Left + orientation.X0 * r.Width, r.Top + orientation.Y0 * r.Height);
            var end = new SKPoint(r.Left + orientation.X1 * r.Width, r.Top + orientation.Y1 * r.Height);
            var sk = Array.ConvertAll(colors, c => new SKColor((uint)c).WithAlpha((byte)(((uint)c >> 24) * alpha / 255)));
            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
            using (fill.Shader = SKShader.CreateLinearGradient(start, end, sk, SKShaderTileMode.Clamp))
                canvas.Native.DrawRoundRect(r, cornerRadius, cornerRadius, fill);
            if (strokeWidth > 0)
            {
                // SetAlpha fades only the gradient colours, so the stroke keeps strokeColor's
                // alpha, while Android fades the stroke too.
                using (var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidth, Color = new SKColor((uint)strokeColor.ToArgb()) })
                {
                    r.Inflate(-strokeWidth / 2f, -strokeWidth / 2f);
                    canvas.Native.DrawRoundRect(r, cornerRadius, cornerRadius, stroke);
                }
            }
        }

        public override void SetAlpha(int alpha) { this.alpha = alpha; }
        /// <summary>
        /// Ignored here, unlike Android's GradientDrawable, which applies the filter when drawing.
        /// </summary>
        public override void SetColorFilter(ColorFilter colorFilter) { }
    }
}
