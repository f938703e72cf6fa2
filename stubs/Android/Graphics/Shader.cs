// Stand-in for Mono.Android's Android.Graphics shaders and colour filters (BitmapShader, ColorMatrix, ColorMatrixColorFilter), handed on to SkiaSharp.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public partial class Shader : Java.Lang.Object
    {
        public sealed class TileMode
        {
            internal readonly SKShaderTileMode Native;
            private TileMode(SKShaderTileMode native) { Native = native; }
            public static readonly TileMode Repeat = new TileMode(SKShaderTileMode.Repeat);
        }

        internal SKShader Native { get; set; }
    }

    public partial class BitmapShader : Shader
    {
        public BitmapShader(Bitmap bitmap, Shader.TileMode tileX, Shader.TileMode tileY)
        {
            Native = SKShader.CreateBitmap(bitmap.Native, tileX.Native, tileY.Native);
        }
    }

    public partial class ColorFilter : Java.Lang.Object
    {
        internal SKColorFilter Native { get; set; }
    }

    /// <summary>A 4x5 matrix over R, G, B, A (rows), the fifth column adding 0-255.</summary>
    public partial class ColorMatrix : Java.Lang.Object
    {
        internal readonly float[] Values = new float[20];

        public ColorMatrix(float[] src) { Array.Copy(src, Values, 20); }
    }

    public partial class ColorMatrixColorFilter : ColorFilter
    {
        public ColorMatrixColorFilter(ColorMatrix matrix)
        {
            // Skia's offsets are fractions of full scale, Android's are 0-255.
            var m = (float[])matrix.Values.Clone();
            for (int row = 0; row < 4; row++) m[row * 5 + 4] /= 255f;
            Native = SKColorFilter.CreateColorMatrix(m);
        }
    }
}
