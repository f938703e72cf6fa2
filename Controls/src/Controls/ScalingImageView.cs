/*
 * Draws a setup image inside its bounds, either scaled or cropped, at the place Image.FindPosition
 * chooses. ScalingBitmapDrawable keeps a cached DisplayBitmap, resized or cut from the source, and
 * rebuilds it only when the required size changes. ScalingImageView measures itself from that same
 * position and sets the drawable's bounds after layout before drawing it.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Lanlavo.Locale;

namespace Controls
{
    public class ScalingBitmapDrawable : Drawable
    {
        public Common.Setup.Image Image { get; private set; }
        Bitmap ImageBitmap;
        /// <summary>
        /// Falls back to 1 so measurement never works with a zero size.
        /// </summary>
        public int Height { get { return ImageBitmap != null ? ImageBitmap.Height : 1; } }
        public int Width { get { return ImageBitmap != null ? ImageBitmap.Width : 1; } }

        public ScalingBitmapDrawable(Common.Setup.Image image)
        {
            Image = image;
            ImageBitmap = (Bitmap)Image;
            if (ImageBitmap == null)
            {
                throw new Exception(Lanlavo.Locale.Res.MsgFailedToLoad0.Fmt(Image.Filename));
            }
        }

        Bitmap DisplayBitmap;
        /// <summary>
        /// Records whether DisplayBitmap is a separate bitmap. CreateScaledBitmap and CreateBitmap
        /// may return the source itself, and that must not be disposed.
        /// </summary>
        bool DisplayDifferent;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (DisplayDifferent)
                {
                    DisplayBitmap?.Dispose();
                    DisplayBitmap = null;
                }
            }
            base.Dispose(disposing);
        }

        public override void Draw(Canvas canvas)
        {
            if (ImageBitmap != null)
            {
                if (Image.BackgroundColor != null)
                {
                    Paint paint = new Paint();
                    paint.Color = Image.BackgroundColor;
                    paint.SetStyle(Paint.Style.Fill);
                    canvas.DrawRect(Bounds, paint);
                }
                Rect display1 = this.Bounds;
                Rect display = display1;
                Rect image = new Rect(0, 0, ImageBitmap.Width, ImageBitmap.Height);
                Rect where = Image.FindPosition(display);

                if (where != null)
                {
                    // A target size that differs from the bitmap means the bitmap is scaled.
                    // Otherwise it is drawn at its own size and cropped to the part that overlaps
                    // the bounds.
                    if (where.Width() != image.Width() || where.Height() != image.Height())
                    {
                        // Scaled
                        if (DisplayBitmap == null || DisplayBitmap.Width != where.Width() || DisplayBitmap.Height != where.Height())
                        {
                            if (DisplayDifferent)
                            {
                                DisplayBitmap?.Dispose();
                            }
                            DisplayBitmap = Bitmap.CreateScaledBitmap(ImageBitmap, where.Width(), where.Height(), true);
                            DisplayDifferent = (DisplayBitmap != ImageBitmap);
                        }
                    }
                    else
                    {
                        // left and top measure how far the image starts before the bounds, and
                        // width and height are clipped to the space left. For example, bounds 0 to
                        // 100, where.Left of -30 and an image 200 wide give left 30 and width 100.
                        var left = where.Left < display.Left ? display.Left - where.Left : 0;
                        var top = where.Top < display.Top ? display.Top - where.Top: 0;
                        var width = (image.Width() - left) > (display.Right - where.Left - left) ? display.Right - where.Left - left : image.Width() - left;
                        var height = (image.Height() - top) > (display.Bottom - where.Top - top) ? display.Bottom - where.Top - top : image.Height() - top;
                        if (DisplayBitmap == null || DisplayBitmap.Width != width || DisplayBitmap.Height != height)
                        {
                            if (DisplayDifferent)
                            {
                                DisplayBitmap?.Dispose();
                            }
                            DisplayBitmap = Bitmap.CreateBitmap(ImageBitmap, left, top, width, height);
                            DisplayDifferent = (DisplayBitmap != ImageBitmap);
                        }
                        where.Intersect(display);
                    }
                    Rect from = new Rect(0, 0, DisplayBitmap.Width, DisplayBitmap.Height);
                    canvas.DrawBitmap(DisplayBitmap, from, where, null);
                }
            }
        }

        /// <summary>
        /// Always reports itself as transparent. Alpha and colour filters are ignored.
        /// </summary>
        public override int Opacity { get { return (int)Format.Transparent; } }

        public override void SetAlpha(int alpha) { }
        public override void SetColorFilter(ColorFilter cf) { }
    }

    public class ScalingImageView : View
    {
        ScalingBitmapDrawable Image;

        public ScalingImageView(Context context, Common.Setup.Image image)
            : base(context)
        {
            Image = new ScalingBitmapDrawable(image);
        }

        protected override int SuggestedMinimumHeight
        {
            get
            {
                return Image.Height;
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            var widthMode = MeasureSpec.GetMode(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            var heightMode = MeasureSpec.GetMode(heightMeasureSpec);
            // Position is found within the available size, with a 1 by 1 fallback. Fill images ask
            // for the bitmap's natural size; others ask for the found position. An Exactly spec
            // replaces the request, and an AtMost spec caps it; for example, AtMost 300 with a
            // request of 400 measures 300.
            Rect pos = Image.Image.FindPosition(new Rect(0, 0, width, height));
            if (pos == null)
                pos = new Rect(0, 0, 1, 1);
            int pw = Image.Image.Fill ? Image.Width : pos.Width();
            if (widthMode == MeasureSpecMode.Exactly || (widthMode == MeasureSpecMode.AtMost && pw > width))
            {
                pw = width;
            }
 
            int ph = Image.Image.Fill ? Image.Height : pos.Height();
            if (heightMode == MeasureSpecMode.Exactly || (heightMode == MeasureSpecMode.AtMost && ph > height))
            {
                ph = height;
            }
            SetMeasuredDimension(pw, ph);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (changed)
            {
                // The drawable is positioned in view-local coordinates, so it covers the whole
                // view.
                Image.Bounds = new Rect(0, 0, this.Width, this.Height);
            }
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            Image.Draw(canvas);
        }
    }
}
