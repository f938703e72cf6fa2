// Stand-in for the Socket Mobile ScanAPI binding's types that Com.ElriZo.ScanAPI names but does not hold.
using Android.Runtime;

namespace Com.ElriZo.ScanAPI
{
    /// <summary>A decoded barcode as the scanner reports it.</summary>
    public interface ISktScanDecodedData : IJavaObject
    {
        int DataSize { get; }
        string SymbologyName { get; }
        char[] GetData();
    }

    /// <summary>The scanner device a message comes from.</summary>
    public interface ISktScanDevice : IJavaObject { }

    /// <summary>An array property value.</summary>
    public interface ISktScanArray : IJavaObject { }
}
