// Stand-in for Mono.Android's Android.Graphics.Canvas: draws into a Bitmap through SkiaSharp's SKCanvas.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public partial class Canvas
    {
        internal SKCanvas Native { get; private set; }
        private readonly Bitmap bitmap;

        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            Native = new SKCanvas(bitmap.Native);
        }

        // A view drawing on the canvas reads its own size, as on the canvas Android records each view into.
        internal (int Width, int Height)? ViewSize { get; set; }
        public int Width { get { return ViewSize?.Width ?? bitmap.Width; } }
        public int Height { get { return ViewSize?.Height ?? bitmap.Height; } }

        public int Save() { return Native.Save(); }
        public void Restore() { Native.Restore(); }
        public void Translate(float dx, float dy) { Native.Translate(dx, dy); }
        public void Scale(float sx, float sy) { Native.Scale(sx, sy); }
        public bool ClipRect(RectF rect) { Native.ClipRect(ToSK(rect)); return !Native.LocalClipBounds.IsEmpty; }

        public void DrawColor(Color color) { Native.DrawColor(new SKColor((uint)color.ToArgb()), SKBlendMode.SrcOver); }
        public void DrawRect(Rect r, Paint paint) { Native.DrawRect(ToSK(r), paint.Native); }
        public void DrawRect(RectF r, Paint paint) { Native.DrawRect(ToSK(r), paint.Native); }
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) { Native.DrawRect(new SKRect(left, top, right, bottom), paint.Native); }
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) { Native.DrawRoundRect(ToSK(rect), rx, ry, paint.Native); }
        public void DrawOval(RectF oval, Paint paint) { Native.DrawOval(ToSK(oval), paint.Native); }
        public void DrawCircle(float cx, float cy, float radius, Paint paint) { Native.DrawCircle(cx, cy, radius, paint.Native); }
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) { Native.DrawLine(startX, startY, stopX, stopY, paint.Native); }
        public void DrawPoint(float x, float y, Paint paint) { Native.DrawPoint(x, y, paint.Native); }
        public void DrawPath(Path path, Paint paint) { Native.DrawPath(path.Native, paint.Native); }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            // A null text draws nothing here, where Android throws, and the text always starts at
            // x, whereas Android places it by the paint's text alignment.
            using (var font = paint.CreateFont())
                Native.DrawText(text ?? "", x, y, SKTextAlign.Left, font, paint.Native);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            using (var image = SKImage.FromBitmap(bitmap.Native))
                Native.DrawImage(image, left, top, Bitmap.Sampling(paint != null && paint.FilterBitmap), paint?.Native);
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            using (var image = SKImage.FromBitmap(bitmap.Native))
            {
                var from = src == null ? SKRect.Create(0, 0, bitmap.Width, bitmap.Height) : ToSK(src);
                Native.DrawImage(image, from, ToSK(dst), Bitmap.Sampling(paint != null && paint.FilterBitmap), paint?.Native);
            }
        }

        internal static SKRect ToSK(Rect r) { return new SKRect(r.Left, r.Top, r.Right, r.Bottom); }
        internal static SKRect ToSK(RectF r) { return new SKRect(r.Left, r.Top, r.Right, r.Bottom); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Native != null)
            {
                Native.Flush();
                Native.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
