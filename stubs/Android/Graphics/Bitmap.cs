// Stand-in for Mono.Android's Android.Graphics.Bitmap: a pixel image, held in SkiaSharp's SKBitmap, written out as real PNG/JPEG.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed partial class Bitmap
    {
        public sealed class Config
        {
            internal readonly SKColorType Native;
            private Config(SKColorType native) { Native = native; }
            public static readonly Config Argb8888 = new Config(SKImageInfo.PlatformColorType);
        }

        public sealed class CompressFormat
        {
            internal readonly SKEncodedImageFormat Native;
            private CompressFormat(SKEncodedImageFormat native) { Native = native; }
            public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
            public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
        }

        internal SKBitmap Native { get; private set; }

        internal Bitmap(SKBitmap native) { Native = native; }

        public int Width { get { return Native.Width; } }
        public int Height { get { return Native.Height; } }

        private static SKImageInfo Info(int width, int height, Config config)
        {
            return new SKImageInfo(width, height, (config ?? Config.Argb8888).Native, SKAlphaType.Premul);
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            // Bad sizes throw System.ArgumentException here and in the checks of the two other
            // factories below, where Android raises Java.Lang.IllegalArgumentException, so a catch
            // for the Java type misses them.
            if (width <= 0 || height <= 0) throw new ArgumentException("width and height must be > 0 and inside the source");
            var bm = new SKBitmap(Info(width, height, config));
            bm.Erase(SKColors.Transparent);
            return new Bitmap(bm);
        }

        /// <summary>A copy of the part of source at (x, y) of the given size.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            return CreateBitmap(source, x, y, width, height, null, false);
        }

        /// <summary>The part of source at (x, y) of the given size, drawn through matrix into a bitmap that just holds it.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height)
                throw new ArgumentException("width and height must be > 0 and inside the source");
            var src = SKRect.Create(x, y, width, height);
            var dst = SKRect.Create(0, 0, width, height);
            var matrix = m == null ? SKMatrix.Identity : m.Native;
            var mapped = matrix.MapRect(dst);
            int w = (int)Math.Round(mapped.Width), h = (int)Math.Round(mapped.Height);
            var bm = new SKBitmap(new SKImageInfo(w, h, source.Native.ColorType, SKAlphaType.Premul));
            bm.Erase(SKColors.Transparent);
            using (var canvas = new SKCanvas(bm))
            using (var image = SKImage.FromBitmap(source.Native))
            using (var paint = new SKPaint { IsAntialias = filter })
            {
                canvas.Translate(-mapped.Left, -mapped.Top);
                canvas.Concat(in matrix);
                canvas.DrawImage(image, src, dst, Sampling(filter), paint);
            }
            return new Bitmap(bm);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0) throw new ArgumentException("width and height must be > 0 and inside the source");
            if (dstWidth == src.Width && dstHeight == src.Height) return src;
            var bm = new SKBitmap(new SKImageInfo(dstWidth, dstHeight, src.Native.ColorType, SKAlphaType.Premul));
            src.Native.ScalePixels(bm, Sampling(filter));
            return new Bitmap(bm);
        }

        internal static SKSamplingOptions Sampling(bool filter)
        {
            return filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest);
        }

        /// <summary>
        /// isMutable is ignored here; Android makes the copy immutable when it is false.
        /// </summary>
        public Bitmap Copy(Config config, bool isMutable)
        {
            var bm = new SKBitmap(Info(Width, Height, config));
            if (!Native.CopyTo(bm, bm.ColorType))
            {
                using (var canvas = new SKCanvas(bm)) canvas.DrawBitmap(Native, 0, 0);
            }
            return new Bitmap(bm);
        }

        /// <summary>Writes the image to stream as PNG or JPEG (quality 0-100, ignored for PNG).</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Quality is clamped to 0-100 here, where Android throws IllegalArgumentException for
            // a value outside that range.
            using (var image = SKImage.FromBitmap(Native))
            using (var data = image.Encode(format.Native, Math.Max(0, Math.Min(100, quality))))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Native?.Dispose();
            base.Dispose(disposing);
        }
    }
}
