using Android.Graphics;
using Android.Views;
using Android.Widget;
using Global;

namespace Controls
{
    public partial class FileField
    {
        public partial class CameraWindow
        {
            /// <summary>
            /// Builds the camera screen: a black frame, padded by the margin SetupCamera takes off,
            /// that centres the wrapper SetupCamera sizes to the preview's aspect. The wrapper holds
            /// the preview, whose surface opens the camera once it is laid out, and draws the
            /// overlay (document outline and shutter button) over it. A touch on the frame takes the
            /// picture or focuses, and a new frame size sets the camera up again.
            /// </summary>
            public override void OnCreate(Android.OS.Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                Title = _Parent.FileData.GetLabel();

                _Frame = new LinearLayout(Activity);
                _Frame.Orientation = Orientation.Vertical;
                _Frame.SetBackgroundColor(Color.Black);
                _Frame.SetPadding(Constants.Margin, Constants.Margin, Constants.Margin, Constants.Margin);

                _Wrapper = new FrameLayout(Activity);
                _Preview = new TextureView(Activity);
                _Preview.SurfaceTextureListener = this;
                _Wrapper.AddView(_Preview, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
                _Overlay = new CameraOverlay(this);
                _Wrapper.Foreground = _Overlay;

                var layout = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                layout.Gravity = GravityFlags.Center;
                _Frame.AddView(_Wrapper, layout);

                _Frame.Touch += OnTouch;
                _Frame.LayoutChange += OnFrameLayoutChange;
                Top = _Frame;
            }
        }
    }
}
