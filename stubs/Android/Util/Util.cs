// Stand-in for Mono.Android's Android.Util: display metrics, unit types, attribute sets and the log.
using System;
using System.Collections.Generic;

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

    // The attributes of one element of a layout file, as the inflater read them (namespace prefix dropped).
    public partial interface IAttributeSet
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string ns, string name);
    }

    internal partial class AttributeSet : Java.Lang.Object, IAttributeSet
    {
        private readonly List<KeyValuePair<string, string>> _Items = new List<KeyValuePair<string, string>>();
        public void Add(string name, string value) { _Items.Add(new KeyValuePair<string, string>(name, value)); }
        public int AttributeCount => _Items.Count;
        public string GetAttributeName(int index) { return _Items[index].Key; }
        public string GetAttributeValue(int index) { return _Items[index].Value; }
        public string GetAttributeValue(string ns, string name)
        {
            foreach (var item in _Items)
                if (item.Key == name) return item.Value;
            return null;
        }
    }
}

namespace Android.Util
{
    // A resource value as the resources hand it on (the drawable loading names it).
    public partial class TypedValue : Java.Lang.Object { }
}
