// Stand-in for Mono.Android's Android.Views Window, IWindowManager and Display: an activity's window keeps
// its content in a decor frame and its flags and bar colours; the display is a plain phone screen.
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    public partial class Window
    {
        public Window(Context context) { Context = context; }

        public Context Context { get; }

        // The window's top view; the content goes into it.
        private FrameLayout _DecorView;
        public View DecorView
        {
            get
            {
                if (_DecorView == null)
                {
                    _DecorView = new FrameLayout(Context);
                    _DecorView.OwnerWindow = this;
                }
                return _DecorView;
            }
        }

        public void SetContentView(View view)
        {
            var decor = (FrameLayout)DecorView;
            decor.RemoveAllViews();
            if (view != null)
            {
                (view.Parent as ViewGroup)?.RemoveView(view);
                decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            }
        }

        public View CurrentFocus => DecorView.FindFocus();

        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
        public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }

        public Color StatusBarColor { get; private set; }
        public Color NavigationBarColor { get; private set; }
        public void SetStatusBarColor(Color color) { StatusBarColor = color; }
        public void SetNavigationBarColor(Color color) { NavigationBarColor = color; }

        // The token views of this window hand to the input method manager.
        internal readonly IBinder Token = new WindowToken();

        private sealed class WindowToken : Java.Lang.Object, IBinder { }
    }

    public partial interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    // The device's window manager: one screen.
    internal sealed partial class WindowManager : Java.Lang.Object, IWindowManager
    {
        internal static readonly WindowManager Instance = new WindowManager();
        public Display DefaultDisplay => Display.Default;
    }

    public partial class Display : Java.Lang.Object
    {
        internal static readonly Display Default = new Display();

        // The screen's metrics: 720x1280 pixels at 320 dpi (density 2).
        internal static DisplayMetrics Metrics
        {
            get
            {
                var m = new DisplayMetrics();
                m.SetToDefaults();
                return m;
            }
        }

        private Display() { }

        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

        public void GetMetrics(DisplayMetrics outMetrics) { outMetrics.SetToDefaults(); }

        public void GetSize(Point outSize)
        {
            var m = Metrics;
            outSize.X = m.WidthPixels;
            outSize.Y = m.HeightPixels;
        }
    }
}
