// Stand-in for Mono.Android's Android.Graphics.SurfaceTexture and ImageFormatType: the surface a camera preview streams frames into.
using System;

namespace Android.Graphics
{
    public enum ImageFormatType
    {
        Jpeg = 256,
    }

    public partial class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName) { }

        /// <summary>The last frame streamed into this surface (the view showing it copies from here), or null.</summary>
        public Bitmap Frame { get; private set; }

        public event EventHandler FrameAvailable;

        /// <summary>A producer (the camera) streams a new frame in.</summary>
        internal void Post(Bitmap frame)
        {
            Frame = frame;
            FrameAvailable?.Invoke(this, EventArgs.Empty);
        }
    }
}
