/*
 * Shows a popup window with a camera scanner preview, centred on an anchor view, and passes a
 * scanned barcode to a callback. The constructor puts the ScannerPreviewView inside a FrameLayout
 * wrapper, sets a VideoOverlay drawable as the wrapper's foreground and shows the popup at once.
 * Scan results reach ScannedValue, which posts to the wrapper's UI thread, calls the callback and
 * then Dismiss. Dismiss notifies ScannerClosed and nulls Wrapper, Preview and Overlay. After that,
 * OnTouch, SetSize, Dismiss and the overlay's Draw find the nulls and do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Camera = Android.Hardware.Camera;
using Point = Android.Graphics.Point;
using Color = Android.Graphics.Color;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics.Drawables;
using Global;
using Android.Hardware;
using Lanlavo.Locale;
using Lanlavo.Scanning;

namespace UI
{
    public class ScannerPopup : PopupWindow, View.IOnTouchListener
    {
        /// <summary>
        /// After a successful scan, ScannedValue runs on the UI thread first and ScannerClosed
        /// follows from Dismiss. A plain close, such as a tap outside the popup, calls only
        /// ScannerClosed.
        /// </summary>
        public interface IScannerCallback
        {
            void ScannerClosed ();
            void ScannedValue (string value);
        }

        public ScannerPopup.VideoWrapper Wrapper;
        public ScannerPreviewView Preview { get; private set; }
        public ScannerPopup.VideoOverlay Overlay;

        private const int FallbackWidth = 640;
        private const int FallbackHeight = 480;
        protected const int Margin = 0;
        /// <summary>
        /// Static, so the value is shared by every popup and kept between them. Passing 0 as
        /// desired_width leaves the previous value in place.
        /// </summary>
        static int CurrentWidth;

        public bool HasLight;
        public bool LightOn;

        public bool HasCamera { get { return Preview != null && Preview.HasCamera; } }
        public bool Allow2D { get; private set; }
        public string BarcodeFormat
        {
            get { return _BarcodeFormat.ToString (); }
            // A null or empty name, or one that Enum.Parse rejects, gives Any. Parsing ignores
            // case, so "qrcode" selects QRCode.
            set
            {
                _BarcodeFormat = BarcodeFormatType.Any;

                if (!String.IsNullOrEmpty (value))
                {
                    try
                    {
                        _BarcodeFormat = (BarcodeFormatType)Enum.Parse (
                            typeof (BarcodeFormatType), value, true);
                    }
                    catch (Exception)
                    {
                        ; // Ignore unknown formats.
                    }
                }
            }
        }
        /// <summary>
        /// Any does not turn on 2D by itself; only Allow2D or a QRCode or PDF417 format does.
        /// </summary>
        public bool Support2D
        {
            get { return Allow2D || _BarcodeFormat == BarcodeFormatType.QRCode || _BarcodeFormat == BarcodeFormatType.PDF417; }
        }

        /// <summary>
        /// Gives the same value as PreviewSize, and Size.Empty once Dismiss or Dispose has cleared
        /// Preview.
        /// </summary>
        public Size ImageSize
        {
            get
            {
                if (Preview == null)
                {
                    return Size.Empty;
                }

                return Preview.PreviewSize;
            }
        }

        public Size PreviewSize 
        {
            get
            {
                if (Preview == null)
                {
                    return Size.Empty;
                }

                return Preview.PreviewSize;
            }
        }

        public List<int> LegalWidths = new List<int> ();

        /// <summary>
        /// Half of the anchor's smaller side, so a 1080x1920 anchor gives 540. The overlay compares
        /// the canvas size to this value.
        /// </summary>
        private int InitialWindowSize;

        IScannerCallback Callback;
        BarcodeFormatType _BarcodeFormat;

        private enum BarcodeFormatType
        {
            Any,
            OneD,
            QRCode,
            PDF417
        }

        /// <summary>
        /// In PopupWindow(int, int), -1 means match parent for both width and height.
        /// </summary>
        public ScannerPopup (Context context, View anchor, ScannerPopup.IScannerCallback callback,
            bool allow_2d, string format, int desired_width)
            : base(-1, -1) 
        {
            Callback = callback;
            Allow2D = allow_2d;
            // Goes through the property setter so unknown formats fall back to Any.
            BarcodeFormat = format;
            if (desired_width != 0)
            {
                CurrentWidth = desired_width;
            }
            Wrapper = new ScannerPopup.VideoWrapper(context, this);
            Overlay = new ScannerPopup.VideoOverlay (this);
            Preview = new ScannerPreviewView(
                context, this, new OnResultListener(ScannedValue));
            Wrapper.AddView(Preview);
            Wrapper.Foreground = Overlay;
            InitialWindowSize = Math.Min(anchor.Width, anchor.Height) / 2;
            var square = new ShapeDrawable(new RectShape());
            square.Paint.Color = Color.Blue;
            square.Paint.SetStyle(Paint.Style.Fill);
            this.SetBackgroundDrawable(square);

            Wrapper.SetPadding(Margin, Margin, Margin, Margin);
            ContentView = Wrapper;
            this.Focusable = true;
            this.Touchable = true;
            SetTouchInterceptor (this);

            // Position it in the center of the hosting view/activity.
            var bounds = anchor.ConvertToView(anchor.GetBounds(), null);
            // Centres a square of InitialWindowSize on the anchor. With bounds at 0,0 of size
            // 1080x1920 and a size of 540, x = (1080-540)/2 = 270 and y = (1920-540)/2 = 690.
            ShowAtLocation(anchor, GravityFlags.NoGravity,
               bounds.Left + (bounds.Width() - InitialWindowSize) / 2,
               bounds.Top + (bounds.Height() - InitialWindowSize) / 2);
        }

        public ScannerPopup (IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Disposes only the wrapper and drops the references. It does not call the callback, so
        /// ScannerClosed fires only through Dismiss.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Wrapper != null)
                {
                    Wrapper.Dispose();
                }
                Wrapper = null;
                Preview = null;
                Overlay = null;
            }

            base.Dispose(disposing);
        }

        [Obsolete ("Not needed after switching to PreviewView")]
        public void SetSize(int width, int height)
        {
            if (Wrapper == null ||
                Preview == null ||
                Overlay == null)
            {
                return;
            }

            var layout_params = Preview.LayoutParameters;
            layout_params.Width = width;
            layout_params.Height = height;
            Preview.LayoutParameters = layout_params;

            Display display = DrabelioActivity.CurrentActivity.WindowManager.DefaultDisplay;
            Point size = new Point();
            display.GetSize(size);

            int max_width = size.X * 4 / 5; int max_height = size.Y * 4 / 5;
            float width_ratio = (float)max_width / width;
            float height_ratio = (float)max_height / height;
            float min_ratio = Math.Min(width_ratio, height_ratio);
            if (min_ratio < 1.0)
            {
                width = (int)(Math.Ceiling(width * min_ratio));
                height = (int)(Math.Ceiling(height * min_ratio));
            }

            var new_bounds = new Rect(0, 0, width, height);
            new_bounds.Offset((size.X - width) / 2, (size.Y - height) / 2);
            Update(new_bounds.Left, new_bounds.Top, new_bounds.Width(), new_bounds.Height());
        }

        // IOnTouchListener implementation.
        public bool OnTouch(View v, MotionEvent e)
        {
            // The touch is consumed even after dismissal, so nothing reaches the views underneath.
            if (Wrapper == null ||
                Preview == null ||
                Overlay == null)
            {
                return true;
            }

            // Dismiss on touch events outside of the window.
            if (e.PointerCount == 1 && Preview != null && e.Action == MotionEventActions.Down)
            {
                var bounds = Wrapper.GetBounds();
                var touch = new Point((int)e.GetX(), (int)e.GetY());
                // The coordinates are relative to the wrapper, so a touch outside the popup has a
                // negative value or one past the right or bottom edge.
                if (touch.X < 0 || touch.X >= bounds.Right ||
                    touch.Y < 0 || touch.Y >= bounds.Bottom)
                {
                    Dismiss();
                }
                else if (HasLight && touch.X > bounds.Width() * 3 / 4 && touch.Y >= bounds.Height() * 3 / 4)
                {
                    // The light toggles only from the bottom-right quarter. On a 400x400 wrapper,
                    // x must be over 300 and y at least 300.
                    Preview.ToggleLight();
                }
            }
            return true;
        }

        /// <summary>
        /// The null guard makes a second call do nothing, so ScannerClosed fires at most once per
        /// popup.
        /// </summary>
        public override void Dismiss()
        {
            if (Wrapper == null ||
                Preview == null ||
                Overlay == null)
            {
                return;
            }

            base.Dismiss();
            if (Callback != null)
            {
                Callback.ScannerClosed ();
            }
            // Cleared after the notification so that a later path cannot call the callback again.
            Callback = null;
            if (Wrapper != null)
            {
                // Detaches the overlay before the references are dropped.
                Wrapper.Foreground = null;
            }
            Wrapper = null;
            Preview = null;
            Overlay = null;
        }

        public void ScannedValue(string barcode)
        {
            // We are in some thread; need to do the handling in the
            // Android UI thread to prevent concurrency copies.
            Wrapper.Post(() => {
                // An exception from the callback is shown in a message box, and the popup is still
                // dismissed afterwards.
                try
                {
                    if (Callback != null)
                    {
                        Callback.ScannedValue (barcode);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show (e);
                }
                Dismiss();
            });
        }

        /// <summary>
        /// A plain FrameLayout; the parent argument is not kept.
        /// </summary>
        public class VideoWrapper : FrameLayout
        {
            public VideoWrapper(Context context, ScannerPopup parent) : base(context)
            {
            }
        }

        public class VideoOverlay : Drawable
        {
            ScannerPopup _Parent;

            public override int Opacity { get { return -2; } }   // TRANSPARENT.

            public VideoOverlay(ScannerPopup parent)
            {
                _Parent = parent;
            }

            public override void Draw(Canvas canvas)
            {
                if (_Parent == null ||
                    _Parent.Wrapper == null ||
                    _Parent.Preview == null ||
                    _Parent.Overlay == null)
                {
                    return;
                }

                int width = canvas.Width, height = canvas.Height;
                // While either canvas side still equals the initial window size, only a red
                // rounded rectangle is drawn, with corner radii of a quarter of each side. The
                // full overlay appears once the preview has another size.
                if (width == _Parent.InitialWindowSize ||
                    height == _Parent.InitialWindowSize)
                {
                    Paint paint = new Paint();
                    paint.Color = Color.Red;
                    paint.SetStyle(Paint.Style.Fill);
                    canvas.DrawRoundRect(new RectF(0, 0, width, height), width / 4, height / 4, paint);
                    return;
                }

                Rect rect = Bounds;
                Paint rect_paint = new Paint();
                rect_paint.Color = Color.LightGreen;
                rect_paint.SetStyle(Paint.Style.Fill);
                // The tiny text size is scaled by device density to get pixels.
                rect_paint.TextSize = (int)Math.Ceiling(Constants.TinyTextSize * DrabelioApplication.DeviceDensity);
                rect_paint.SetTypeface(Typeface.Default);

                // The label is drawn, but drawing goes on, so the crosshair and brackets still
                // appear without a camera.
                if (!_Parent.HasCamera)
                {
                    canvas.DrawCenteredText(Res.LabelNoCameraAvailable, rect, rect_paint);
                }

                if (_Parent.HasLight)
                {
                    var light_string = _Parent.LightOn ? Res.LabelLightOn : Res.LabelLightOff;
                    canvas.DrawText (light_string, rect, rect_paint, CanvasExtensions.Align.Right, CanvasExtensions.Align.Right);
                }

                // Crosshairs.
                rect_paint.SetStyle(Paint.Style.Stroke);
                rect_paint.Color = Color.Red;
                // A horizontal line across the vertical middle of the canvas.
                canvas.DrawLine(0 ,height/2,width,height/2,rect_paint);

                // C-style brackets for indicating the scan rectangle.
                rect_paint.Color = Color.White;
                // The inset is a tenth of the smaller side, and each bracket leg is half the
                // inset. A 600x400 canvas gives an inset of 40, brackets from (40,40) to (560,360)
                // and legs 20 long.
                int min = Math.Min(width/10,height/10);
                int left = min;
                int right = width - min;
                int top = min;
                int bottom = height - min;
                int length = left / 2;
                // Top bracket.
                canvas.DrawLine(left, top+length, left, top, rect_paint);
                canvas.DrawLine(left, top, right, top, rect_paint);
                canvas.DrawLine(right, top, right, top+length, rect_paint);
                // Bottom bracket.
                canvas.DrawLine(left, bottom-length, left, bottom, rect_paint);
                canvas.DrawLine(left, bottom, right, bottom, rect_paint);
                canvas.DrawLine(right, bottom, right, bottom-length, rect_paint);

                rect_paint.Color = Color.Black;
                // The paint is still in stroke mode here, so this draws a one-pixel black outline
                // just inside the canvas edges.
                canvas.DrawRect(0,0, width-1, height-1, rect_paint);

            }

            public override void SetAlpha(int alpha) { }                    // Don't care.
            public override void SetColorFilter(ColorFilter cf) { }         // Don't care.
        }
    }
}
