// Stand-in for Mono.Android's Android.Util: display metrics and unit types.

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Sip = 2, Pt = 3, In = 4, Mm = 5 }

    // The device's screen as the stand-in shows it: a plain phone screen, no drawing.
    public partial class DisplayMetrics : Java.Lang.Object
    {
        public DisplayMetrics() { }
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public float Xdpi { get; set; }
        public float Ydpi { get; set; }

        public void SetToDefaults()
        {
            WidthPixels = 720;
            HeightPixels = 1280;
            Density = 2f;
            ScaledDensity = 2f;
            Xdpi = 320f;
            Ydpi = 320f;
        }
    }
}
