/*
 * Shows a fixed image in a form through an ImageView that fills the control and holds a
 * ScalingBitmapDrawable. The minimum height is the given height scaled by device density, or the
 * bitmap's own height when the given height is 0, plus vertical padding.
 */
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Content.Res;
using UI;
using Common;

namespace Controls
{
    public class StaticImageField : ControlBase
    {
        Setup.Image ImageData;
        int ImageHeight;
        protected override int SuggestedMinimumHeight
        {
            get
            {
                // For example, height 50 at density 2 gives 100, plus PaddingTop and
                // PaddingBottom.
                return (ImageHeight != 0 ? ImageHeight : ((Bitmap)ImageData).Height) + (PaddingTop + PaddingBottom);
            }
        }
        ImageView View;
        ScalingBitmapDrawable Image;

        public StaticImageField(Context context, IControlData data, Setup.Image image, int height, bool nostretch = false)
            : base(context, data)
        {
            ImageData = image;
            ImageHeight = (int)(height * UI.DrabelioApplication.DeviceDensity);
            IsStretchable = !nostretch;

            // Create the image ImageView
            Image = new ScalingBitmapDrawable(image);
            View = new ImageView(context);
            View.SetImageDrawable(Image);

            // -1 is MatchParent in both directions, so the drawable's bounds follow the control's
            // size.
            this.AddView(View, -1, -1);

            // Set background
            if( image.BackgroundColor != null &&  image.BackgroundColor.IsValid )
                this.SetBackgroundColor(image.BackgroundColor);
            else
                this.SetBackgroundColor(Android.Graphics.Color.Transparent);
        }
        
        public StaticImageField(Context context, Recview.RScript.Image data)
            : this(context, data, data.ImageData, data.Height, data.NoStretch)
        {
        }
    }
}
