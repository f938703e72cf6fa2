// Stand-in part: what the camera sees for the host runner's "scan camera CODE": a printed barcode
// (Code 128, or a QR code for text Code 128 cannot hold), made with ZXing.Net.
using Android.Graphics;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Devices
{
    public static class CameraScene
    {
        /// <summary>
        /// Puts a white card printed with <paramref name="code"/> in front of the camera
        /// </summary>
        public static void ShowBarcode(string code)
        {
            bool ascii = true;
            foreach (char c in code)
            {
                ascii &= c >= 32 && c < 127;
            }
            var writer = new BarcodeWriterPixelData
            {
                Format = ascii ? BarcodeFormat.CODE_128 : BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 640, Height = ascii ? 240 : 480, Margin = 20 }
            };
            var pixels = writer.Write(code);
            var info = new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var image = new SKBitmap(info);
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, image.GetPixels(), pixels.Pixels.Length);
            Android.Hardware.Camera.SetFrame(new Bitmap(image));
        }
    }
}
