// Stand-in for Mono.Android's Android.Views.TextureView: a view showing the frames streamed into its surface
// (from the camera stand-in); its listener hears when the surface is there and when a frame came.
using System;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public partial class TextureView : View
    {
        public TextureView(Context context) : base(context) { }

        public partial interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        public SurfaceTexture SurfaceTexture { get; private set; }

        // The surface comes with the first layout; later layouts tell of a new size.
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (SurfaceTexture == null)
            {
                var surface = SurfaceTexture = new SurfaceTexture(0);
                surface.FrameAvailable += (s, e) => Post(() => SurfaceTextureListener?.OnSurfaceTextureUpdated(surface));
                SurfaceTextureListener?.OnSurfaceTextureAvailable(surface, Width, Height);
            }
            else if (changed)
                SurfaceTextureListener?.OnSurfaceTextureSizeChanged(SurfaceTexture, Width, Height);
        }

        // Copies the last frame, scaled, into the bitmap.
        public Bitmap GetBitmap(Bitmap bitmap)
        {
            var frame = SurfaceTexture?.Frame;
            if (frame != null)
                new Canvas(bitmap).DrawBitmap(frame, null, new Rect(0, 0, bitmap.Width, bitmap.Height), null);
            return bitmap;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && SurfaceTexture != null)
            {
                SurfaceTextureListener?.OnSurfaceTextureDestroyed(SurfaceTexture);
                SurfaceTexture = null;
            }
            base.Dispose(disposing);
        }
    }
}
