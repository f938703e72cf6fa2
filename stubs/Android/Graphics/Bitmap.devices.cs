// Stand-in for Mono.Android's Android.Graphics.Bitmap: reading pixels out (the camera scanner's
// barcode decoding).
using SkiaSharp;

namespace Android.Graphics
{
    public sealed partial class Bitmap
    {
        /// <summary>
        /// Copies the colours (ARGB) of a rectangle into pixels, rows stride apart from offset
        /// </summary>
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    pixels[offset + row * stride + column] = (int)(uint)Native.GetPixel(x + column, y + row);
                }
            }
        }
    }
}
