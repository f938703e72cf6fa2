// Stand-in for Mono.Android's Android.Graphics.BitmapFactory: decodes real image files and bytes through SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public partial class BitmapFactory : Java.Lang.Object
    {
        public partial class Options : Java.Lang.Object
        {
            /// <summary>Only measure: OutWidth/OutHeight are set and no bitmap is returned.</summary>
            public bool InJustDecodeBounds { get; set; }
            /// <summary>Keep every n-th pixel (n rounded down to a power of two).</summary>
            public int InSampleSize { get; set; }
            /// <summary>With InDensity and InTargetDensity set, the image is scaled by InTargetDensity / InDensity.</summary>
            public bool InScaled { get; set; } = true;
            public int InDensity { get; set; }
            public int InTargetDensity { get; set; }
            public int OutWidth { get; set; } = -1;
            public int OutHeight { get; set; } = -1;
        }

        public static Bitmap DecodeFile(string pathName) { return DecodeFile(pathName, null); }

        /// <summary>The image in the file, or null when it can't be read or decoded.</summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            byte[] data;
            try { data = File.ReadAllBytes(pathName); }
            catch (Exception) { return Fail(opts); }
            return Decode(data, opts);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            // A bad offset or length fails inside Array.Copy with a .NET argument exception, where
            // Android throws ArrayIndexOutOfBoundsException.
            var copy = new byte[length];
            Array.Copy(data, offset, copy, 0, length);
            return Decode(copy, null);
        }

        private static Bitmap Fail(Options opts)
        {
            if (opts != null) { opts.OutWidth = -1; opts.OutHeight = -1; }
            return null;
        }

        internal static Bitmap Decode(byte[] data, Options opts)
        {
            using (var codec = SKCodec.Create(new MemoryStream(data)))
            {
                if (codec == null) return Fail(opts);
                int width = codec.Info.Width, height = codec.Info.Height;
                int sample = 1;
                if (opts != null && opts.InSampleSize > 1)
                    while (sample * 2 <= opts.InSampleSize) sample *= 2;
                width = Math.Max(1, width / sample);
                height = Math.Max(1, height / sample);
                if (opts != null && opts.InScaled && opts.InDensity > 0 && opts.InTargetDensity > 0 && opts.InDensity != opts.InTargetDensity)
                {
                    double scale = (double)opts.InTargetDensity / opts.InDensity;
                    width = Math.Max(1, (int)(width * scale + 0.5));
                    height = Math.Max(1, (int)(height * scale + 0.5));
                }
                if (opts != null) { opts.OutWidth = width; opts.OutHeight = height; }
                if (opts != null && opts.InJustDecodeBounds) return null;

                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                var full = new SKBitmap(info);
                var result = codec.GetPixels(info, full.GetPixels());
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                {
                    full.Dispose();
                    return Fail(opts);
                }
                if (width == full.Width && height == full.Height) return new Bitmap(full);
                var scaled = new SKBitmap(new SKImageInfo(width, height, info.ColorType, SKAlphaType.Premul));
                full.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
                full.Dispose();
                return new Bitmap(scaled);
            }
        }
    }
}
