/*
 * Provides the camera popup's live decoder. ScannerPreviewView opens the camera in its
 * constructor, listens for frames on its SurfaceTexture, and passes each frame to a ZXing reader
 * limited to formats chosen from the popup's settings. The first non-empty result sets a done
 * flag, releases the camera, and goes to the OnResultListener, which forwards it to the action it
 * wraps. The camera is released at most once, whichever comes first: a result, detaching from the
 * window, or disposal.
 */
using System;
using System.Collections.Generic;
using Size = System.Drawing.Size;
using Android.Content;
using Android.Graphics;
using Android.Views;
using UI;
using ZXing;
using ZXing.Common;
using Camera = Android.Hardware.Camera;

namespace Lanlavo.Scanning
{
    /// <summary>
    /// Receives the text of the first barcode the preview decodes.
    /// </summary>
    public class OnResultListener
    {
        private readonly Action<string> _Result;

        /// <summary>
        /// The action is not checked; a null one fails only when a result is delivered.
        /// </summary>
        public OnResultListener(Action<string> result)
        {
            _Result = result;
        }

        public void OnResult(string value)
        {
            _Result(value);
        }
    }

    /// <summary>
    /// The camera popup's preview: opens the back camera, decodes the frames it streams into the
    /// preview texture with ZXing in the formats the popup allows, and reports the first barcode
    /// found once, then releases the camera (as it does when the popup closes).
    /// </summary>
    public class ScannerPreviewView : View
    {
        private readonly ScannerPopup _Popup;
        private readonly OnResultListener _Listener;
        private readonly BarcodeReaderGeneric _Reader;
        private readonly SurfaceTexture _Texture = new SurfaceTexture(0);
        private Camera _Camera;
        private Size _PreviewSize = Size.Empty;
        private bool _Done;

        public ScannerPreviewView(Context context, ScannerPopup popup, OnResultListener listener)
            : base(context)
        {
            _Popup = popup;
            _Listener = listener;
            _Reader = new BarcodeReaderGeneric();
            // TryHarder makes ZXing spend more time on each frame in return for finding codes it
            // would otherwise miss.
            _Reader.Options.TryHarder = true;
            _Reader.Options.PossibleFormats = Formats(popup);
            try
            {
                _Camera = Camera.Open();
                var parameters = _Camera.GetParameters();
                // The first listed preview size is used as is; nothing chooses among sizes by
                // resolution or aspect.
                var size = parameters.SupportedPreviewSizes[0];
                parameters.SetPreviewSize(size.Width, size.Height);
                _Camera.SetParameters(parameters);
                _PreviewSize = new Size(size.Width, size.Height);
                var flash = parameters.SupportedFlashModes;
                // The light is offered only when the camera lists the torch flash mode; a null
                // list counts as none.
                popup.HasLight = flash != null && flash.Contains(Camera.Parameters.FlashModeTorch);
                _Texture.FrameAvailable += FrameAvailable;
                _Camera.SetPreviewTexture(_Texture);
                _Camera.StartPreview();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Camera: " + ex.Message);
                _Camera = null;
            }
        }

        public bool HasCamera
        {
            get { return _Camera != null; }
        }

        public Size PreviewSize
        {
            get { return _Camera == null ? Size.Empty : _PreviewSize; }
        }

        public void ToggleLight()
        {
            if (_Camera == null || !_Popup.HasLight)
                return;
            // The popup's LightOn is flipped first and the flash mode then follows it, so the
            // popup holds the state just requested.
            _Popup.LightOn = !_Popup.LightOn;
            var parameters = _Camera.GetParameters();
            parameters.FlashMode = _Popup.LightOn ? Camera.Parameters.FlashModeTorch : Camera.Parameters.FlashModeOff;
            _Camera.SetParameters(parameters);
        }

        private void FrameAvailable(object sender, EventArgs e)
        {
            var frame = _Texture.Frame;
            if (_Done || frame == null)
                return;
            int width = frame.Width, height = frame.Height;
            // Each pixel is one int. For a 640 by 480 frame that is 307,200 ints, copied as
            // 1,228,800 bytes in memory order and read by the decoder as BGRA32.
            var pixels = new int[width * height];
            frame.GetPixels(pixels, 0, width, 0, 0, width, height);
            var bgra = new byte[pixels.Length * 4];
            Buffer.BlockCopy(pixels, 0, bgra, 0, bgra.Length);
            var result = _Reader.Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
            if (result == null || string.IsNullOrEmpty(result.Text))
                return;
            // _Done is set before releasing and reporting, so frames already queued return at the
            // top and the listener hears only one result.
            _Done = true;
            ReleaseCamera();
            _Listener.OnResult(result.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ReleaseCamera();
            base.Dispose(disposing);
        }

        // The popup closed: the camera goes with its window.
        protected override void OnDetachedFromWindow()
        {
            ReleaseCamera();
            base.OnDetachedFromWindow();
        }

        private void ReleaseCamera()
        {
            // The field is cleared before the camera is stopped, so a second call from detach,
            // disposal or a found result sees null and does nothing.
            var camera = _Camera;
            _Camera = null;
            if (camera != null)
            {
                _Texture.FrameAvailable -= FrameAvailable;
                camera.StopPreview();
                camera.Release();
            }
        }

        /// <summary>
        /// The popup's format: one 2D format, the 1D formats, or all of them when 2D is allowed
        /// </summary>
        private static IList<BarcodeFormat> Formats(ScannerPopup popup)
        {
            switch (popup.BarcodeFormat)
            {
                case "QRCode":
                    return new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
                case "PDF417":
                    return new List<BarcodeFormat> { BarcodeFormat.PDF_417 };
            }
            // Any format other than QRCode or PDF417 starts from these nine 1D formats. With
            // Support2D true and a format other than OneD, four 2D formats are added, giving 13;
            // OneD, or Support2D false, keeps nine.
            var formats = new List<BarcodeFormat>
            {
                BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.CODE_93, BarcodeFormat.CODABAR,
                BarcodeFormat.EAN_8, BarcodeFormat.EAN_13, BarcodeFormat.ITF, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E
            };
            if (popup.Support2D && popup.BarcodeFormat != "OneD")
                formats.AddRange(new[] { BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX, BarcodeFormat.PDF_417, BarcodeFormat.AZTEC });
            return formats;
        }
    }
}
