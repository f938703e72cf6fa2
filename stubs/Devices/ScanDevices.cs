// Stand-in part: the host runner's "scan DEVICE CODE" and "nfc TEXT" lines, handed to the device
// stand-ins.
using System;

namespace Devices
{
    public static class ScanDevices
    {
        /// <summary>
        /// A read by the named scanner; false when the device is unknown or not in use
        /// </summary>
        public static bool Scan(string device, string code)
        {
            switch (device.ToLowerInvariant())
            {
                case "rfid":
                    // "double:" presses the trigger twice
                    bool twice = code.StartsWith("double:", StringComparison.OrdinalIgnoreCase);
                    RfidReader.Instance.Press(twice ? code.Substring(7) : code, twice);
                    return true;
                case "galtetec":
                    return GalteTecScanner.Instance.Scan(code);
                case "socketmobile":
                    return SocketMobileHelper.ScanApiHelper.Scan(code);
                case "emdk":
                    return Symbol.XamarinEMDK.Barcode.Scanner.Scan(code);
                case "honeywell":
                    return HoneywellScanner.Instance.Scan(code);
                case "scanndy":
                    return ScanndyReader.Instance.Scan(code);
                case "camera":
                    CameraScene.ShowBarcode(code);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A tag holding an NDEF text record comes to the device's NFC reader
        /// </summary>
        public static bool Nfc(string text)
        {
            return Android.Nfc.NfcAdapter.GetDefaultAdapter(null).Present(Android.Nfc.Tag.WithText(text));
        }
    }
}
