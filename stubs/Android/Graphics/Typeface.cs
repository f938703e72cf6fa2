// Stand-in for Mono.Android's Android.Graphics.Typeface: a font face, handed on to SkiaSharp's SKTypeface.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    public partial class Typeface
    {
        internal readonly SKTypeface Native;
        /// <summary>Set when bold was asked for and the face found has none: the glyphs are emboldened.</summary>
        internal readonly bool FakeBold;

        private Typeface(SKTypeface native, bool fakeBold) { Native = native ?? SKTypeface.Default; FakeBold = fakeBold; }

        private static Typeface _Default, _DefaultBold;
        public static Typeface Default { get { return _Default ??= FromFamily(null, TypefaceStyle.Normal); } }
        public static Typeface DefaultBold { get { return _DefaultBold ??= FromFamily(null, TypefaceStyle.Bold); } }

        public static Typeface Create(string familyName, TypefaceStyle style) { return FromFamily(familyName, style); }

        public static Typeface CreateFromFile(string path)
        {
            var face = SKTypeface.FromFile(path);
            // A file that cannot be loaded gives null in this stub, unlike Android, which throws a
            // RuntimeException.
            return face == null ? null : new Typeface(face, false);
        }

        private static Typeface FromFamily(string family, TypefaceStyle style)
        {
            bool bold = (style & TypefaceStyle.Bold) != 0, italic = (style & TypefaceStyle.Italic) != 0;
            var face = SKTypeface.FromFamilyName(family,
                bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
            return new Typeface(face, bold && !face.IsBold);
        }
    }
}
