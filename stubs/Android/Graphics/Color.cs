// Stand-in for Mono.Android's Android.Graphics.Color: an ARGB colour value with the named colours the app uses.
using System;

namespace Android.Graphics
{
    public partial struct Color
    {
        private readonly uint argb;

        public Color(int argb) { this.argb = (uint)argb; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a)
        {
            argb = ((uint)(a & 0xff) << 24) | ((uint)(r & 0xff) << 16) | ((uint)(g & 0xff) << 8) | (uint)(b & 0xff);
        }

        public byte A { get { return (byte)(argb >> 24); } }
        public byte R { get { return (byte)(argb >> 16); } }
        public byte G { get { return (byte)(argb >> 8); } }
        public byte B { get { return (byte)argb; } }

        public int ToArgb() { return (int)argb; }

        public static Color Argb(int alpha, int red, int green, int blue) { return new Color(red, green, blue, alpha); }

        /// <summary>Hue in degrees, 0 to 360.</summary>
        public float GetHue()
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            if (max == min) return 0;
            float delta = max - min, hue;
            if (r == max) hue = (g - b) / delta;
            else if (g == max) hue = 2 + (b - r) / delta;
            else hue = 4 + (r - g) / delta;
            hue *= 60;
            if (hue < 0) hue += 360;
            return hue;
        }

        /// <summary>Saturation of the hue-saturation-lightness model, 0 to 1.</summary>
        public float GetSaturation()
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            if (max == min) return 0;
            float l = (max + min) / 2;
            return l <= 0.5f ? (max - min) / (max + min) : (max - min) / (2 - max - min);
        }

        /// <summary>Lightness of the hue-saturation-lightness model, 0 to 1.</summary>
        public float GetBrightness()
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            return (Math.Max(r, Math.Max(g, b)) + Math.Min(r, Math.Min(g, b))) / 2;
        }

        public static implicit operator int(Color c) { return c.ToArgb(); }
        public static bool operator ==(Color a, Color b) { return a.argb == b.argb; }
        public static bool operator !=(Color a, Color b) { return a.argb != b.argb; }
        public override bool Equals(object obj) { return obj is Color c && c.argb == argb; }
        public override int GetHashCode() { return (int)argb; }
        public override string ToString() { return "#" + argb.ToString("X8"); }

        public static Color Transparent { get { return new Color(0); } }
        public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
        public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }
        public static Color Gray { get { return new Color(unchecked((int)0xFF808080)); } }
        public static Color DarkGray { get { return new Color(unchecked((int)0xFFA9A9A9)); } }
        public static Color Red { get { return new Color(unchecked((int)0xFFFF0000)); } }
        public static Color Green { get { return new Color(unchecked((int)0xFF008000)); } }
        public static Color LightGreen { get { return new Color(unchecked((int)0xFF90EE90)); } }
        public static Color Blue { get { return new Color(unchecked((int)0xFF0000FF)); } }
        public static Color LightBlue { get { return new Color(unchecked((int)0xFFADD8E6)); } }
        public static Color Yellow { get { return new Color(unchecked((int)0xFFFFFF00)); } }
    }
}
