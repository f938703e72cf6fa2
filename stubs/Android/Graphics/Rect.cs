// Stand-in for Mono.Android's Android.Graphics.Rect, RectF, Point, PointF and Format: plain geometry values.
using System;

namespace Android.Graphics
{
    public sealed partial class Rect
    {
        public int Left, Top, Right, Bottom;

        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public Rect(Rect r) { if (r != null) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; } }

        public int Width() { return Right - Left; }
        public int Height() { return Bottom - Top; }
        public int CenterX() { return (Left + Right) >> 1; }
        public int CenterY() { return (Top + Bottom) >> 1; }

        public void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public void Offset(int dx, int dy) { Left += dx; Right += dx; Top += dy; Bottom += dy; }
        public void OffsetTo(int newLeft, int newTop) { Right += newLeft - Left; Bottom += newTop - Top; Left = newLeft; Top = newTop; }
        public void Inset(int dx, int dy) { Left += dx; Top += dy; Right -= dx; Bottom -= dy; }

        public bool Contains(int x, int y) { return Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom; }

        /// <summary>Sets this to its overlap with r and answers true, or leaves it and answers false when they don't overlap.</summary>
        public bool Intersect(Rect r)
        {
            if (Left < r.Right && r.Left < Right && Top < r.Bottom && r.Top < Bottom)
            {
                Left = Math.Max(Left, r.Left); Top = Math.Max(Top, r.Top);
                Right = Math.Min(Right, r.Right); Bottom = Math.Min(Bottom, r.Bottom);
                return true;
            }
            return false;
        }

        public override bool Equals(object obj) { return obj is Rect r && r.Left == Left && r.Top == Top && r.Right == Right && r.Bottom == Bottom; }
        public override int GetHashCode() { return HashCode.Combine(Left, Top, Right, Bottom); }
        public override string ToString() { return "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")"; }
    }

    public partial class RectF
    {
        /// <summary>
        /// RectF here keeps reference equality, unlike Android, whose RectF compares the four
        /// edges.
        /// </summary>
        public float Left, Top, Right, Bottom;

        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        /// <summary>
        /// A null r throws here in both copying constructors, unlike Android, whose RectF
        /// constructors give all four edges zero.
        /// </summary>
        public RectF(Rect r) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; }
        public RectF(RectF r) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; }

        public float Width() { return Right - Left; }
        public float Height() { return Bottom - Top; }

        public void Offset(float dx, float dy) { Left += dx; Right += dx; Top += dy; Bottom += dy; }
        public void Inset(float dx, float dy) { Left += dx; Top += dy; Right -= dx; Bottom -= dy; }

        /// <summary>
        /// Whole values print without a decimal point here (1 rather than 1.0), unlike Android's
        /// Java-formatted text.
        /// </summary>
        public override string ToString() { return "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")"; }
    }

    public partial class Point
    {
        public int X, Y;

        public Point() { }
        public Point(int x, int y) { X = x; Y = y; }
        public Point(Point src) { X = src.X; Y = src.Y; }

        public void Offset(int dx, int dy) { X += dx; Y += dy; }

        public override bool Equals(object obj) { return obj is Point p && p.X == X && p.Y == Y; }
        public override int GetHashCode() { return HashCode.Combine(X, Y); }
        public override string ToString() { return "Point(" + X + ", " + Y + ")"; }
    }

    public partial class PointF
    {
        /// <summary>
        /// PointF likewise compares by reference here, unlike Android's, which compares X and Y.
        /// </summary>
        public float X, Y;

        public PointF(float x, float y) { X = x; Y = y; }

        public override string ToString() { return "PointF(" + X + ", " + Y + ")"; }
    }

    /// <summary>PixelFormat values, as a drawable's Opacity reports them.</summary>
    public enum Format
    {
        Translucent = -3,
        Transparent = -2,
        Opaque = -1,
    }
}
