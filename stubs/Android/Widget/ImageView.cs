// Stand-in for Mono.Android's Android.Widget ImageView and ImageButton: the image (with its resource
// name when it comes from the resources), scale type and colour filter are kept; the view measures to the image's own size.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public partial class ImageView
    {
        public ImageView(Context context) : base(context) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public sealed partial class ScaleType : Java.Lang.Object
        {
            private readonly string _Name;
            private ScaleType(string name) { _Name = name; }
            public override string ToString() { return _Name; }
            public static readonly ScaleType FitCenter = new ScaleType("FIT_CENTER");
            public static readonly ScaleType FitXy = new ScaleType("FIT_XY");
        }

        private ScaleType _ScaleType = ScaleType.FitCenter;
        public void SetScaleType(ScaleType scaleType) { _ScaleType = scaleType; Invalidate(); }

        public Drawable Drawable { get; private set; }

        // The resource name of an image from the resources (the host runner shows it, as a user sees the icon).
        public string ImageName { get; private set; }

        public virtual void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            ImageName = drawable?.ResourceName;
            RequestLayout();
        }

        public virtual void SetImageResource(int resId)
        {
            SetImageDrawable(Context.Resources.GetDrawable(resId));
            ImageName = Context.Resources.GetResourceEntryName(resId);
        }

        public void SetAdjustViewBounds(bool adjustViewBounds) { }

        // The tint laid over the image (Android's SRC_ATOP colour filter).
        public Color? ColorFilterColor { get; private set; }
        public void SetColorFilter(Color color) { ColorFilterColor = color; Invalidate(); }

        public void SetImageBitmap(Bitmap bm) { SetImageDrawable(bm == null ? null : new BitmapDrawable(Context?.Resources, bm)); }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int w = Drawable == null ? 0 : Math.Max(0, Drawable.IntrinsicWidth);
            int h = Drawable == null ? 0 : Math.Max(0, Drawable.IntrinsicHeight);
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }
    }

    public partial class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Focusable = true; Clickable = true; }
        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}
