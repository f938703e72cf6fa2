// Stand-in for Mono.Android's Android.Graphics.Drawables.Shapes (Shape, RectShape, RoundRectShape, PathShape): outlines sized to a drawable's bounds.
using System;
using SkiaSharp;

namespace Android.Graphics.Drawables.Shapes
{
    public abstract partial class Shape : Java.Lang.Object
    {
        internal float Width { get; private set; }
        internal float Height { get; private set; }

        internal void Resize(float width, float height)
        {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }

        internal abstract void Draw(Canvas canvas, Paint paint);
    }

    public partial class RectShape : Shape
    {
        public RectShape() { }

        internal override void Draw(Canvas canvas, Paint paint) { canvas.DrawRect(0, 0, Width, Height, paint); }
    }

    /// <summary>A rectangle with eight corner radii (x, y pairs from the top-left, clockwise), optionally with a rounded hole inset into it.</summary>
    public partial class RoundRectShape : RectShape
    {
        private readonly float[] outerRadii, innerRadii;
        private readonly RectF inset;

        public RoundRectShape(float[] outerRadii, RectF inset, float[] innerRadii)
        {
            // A radii array shorter than eight is accepted here and fails only when drawn, with
            // IndexOutOfRangeException; Android's constructor throws
            // ArrayIndexOutOfBoundsException at once.
            this.outerRadii = outerRadii == null ? null : (float[])outerRadii.Clone();
            this.inset = inset == null ? null : new RectF(inset);
            this.innerRadii = innerRadii == null ? null : (float[])innerRadii.Clone();
        }

        private static SKRoundRect Round(SKRect r, float[] radii)
        {
            var rr = new SKRoundRect();
            if (radii == null) rr.SetRect(r);
            else rr.SetRectRadii(r, new[] { new SKPoint(radii[0], radii[1]), new SKPoint(radii[2], radii[3]), new SKPoint(radii[4], radii[5]), new SKPoint(radii[6], radii[7]) });
            return rr;
        }

        internal override void Draw(Canvas canvas, Paint paint)
        {
            var outer = Round(new SKRect(0, 0, Width, Height), outerRadii);
            if (inset == null)
            {
                canvas.Native.DrawRoundRect(outer, paint.Native);
                return;
            }
            var inner = Round(new SKRect(inset.Left, inset.Top, Width - inset.Right, Height - inset.Bottom), innerRadii);
            using (var ring = new SKPath { FillType = SKPathFillType.EvenOdd })
            {
                ring.AddRoundRect(outer);
                ring.AddRoundRect(inner);
                canvas.Native.DrawPath(ring, paint.Native);
            }
        }
    }

    /// <summary>A path drawn in a standard width x height box, scaled to the size the shape is given.</summary>
    public partial class PathShape : Shape
    {
        private readonly Path path;
        private readonly float stdWidth, stdHeight;

        public PathShape(Path path, float stdWidth, float stdHeight)
        {
            this.path = path;
            this.stdWidth = stdWidth;
            this.stdHeight = stdHeight;
        }

        internal override void Draw(Canvas canvas, Paint paint)
        {
            canvas.Save();
            canvas.Scale(stdWidth > 0 ? Width / stdWidth : 1, stdHeight > 0 ? Height / stdHeight : 1);
            canvas.DrawPath(path, paint);
            canvas.Restore();
        }
    }
}
