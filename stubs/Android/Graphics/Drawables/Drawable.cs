// Stand-in for Mono.Android's Android.Graphics.Drawables.Drawable and BitmapDrawable: a thing that draws itself into its bounds on a Canvas.
using System;
using System.IO;
using Android.Content.Res;

namespace Android.Graphics.Drawables
{
    public abstract partial class Drawable
    {
        private Rect bounds = new Rect();

        /// <summary>Where the drawable draws; a copy of the rectangle given is kept.</summary>
        public Rect Bounds
        {
            get { return bounds; }
            set { bounds = new Rect(value); }
        }

        public abstract int Opacity { get; }
        public abstract void Draw(Canvas canvas);
        public abstract void SetAlpha(int alpha);
        public abstract void SetColorFilter(ColorFilter colorFilter);

        /// <summary>The natural size, or -1 for drawables that fill whatever bounds they get.</summary>
        public virtual int IntrinsicWidth { get { return -1; } }
        public virtual int IntrinsicHeight { get { return -1; } }

        /// <summary>Asks for a redraw. Views aren't drawn on a screen here, so nothing waits for it.</summary>
        public void InvalidateSelf() { }

        // The resource name of a drawable from the resources, which an image view shows it by.
        internal string ResourceName { get; set; }

        /// <summary>A BitmapDrawable of the image the stream holds, or null when it can't be decoded.</summary>
        public static Drawable CreateFromResourceStream(Resources res, Android.Util.TypedValue value, Stream @is, string srcName, BitmapFactory.Options opts)
        {
            if (@is == null) return null;
            var ms = new MemoryStream();
            @is.CopyTo(ms);
            var bitmap = BitmapFactory.Decode(ms.ToArray(), opts);
            return bitmap == null ? null : new BitmapDrawable(res, bitmap);
        }
    }

    public partial class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }

        internal Bitmap Bitmap { get; private set; }
        private Paint paint = new Paint(PaintFlags.FilterBitmap);

        public override int IntrinsicWidth { get { return Bitmap == null ? -1 : Bitmap.Width; } }
        public override int IntrinsicHeight { get { return Bitmap == null ? -1 : Bitmap.Height; } }
        public override int Opacity { get { return (int)Format.Translucent; } }

        public override void Draw(Canvas canvas)
        {
            if (Bitmap != null) canvas.DrawBitmap(Bitmap, null, Bounds, paint);
        }

        public override void SetAlpha(int alpha) { var c = paint.Color; paint.Color = Color.Argb(alpha, c.R, c.G, c.B); }
        public override void SetColorFilter(ColorFilter colorFilter) { paint.SetColorFilter(colorFilter); }
    }
}
