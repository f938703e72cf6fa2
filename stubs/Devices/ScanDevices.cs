// Stand-in part: the host runner's "scan DEVICE CODE", "nfc TEXT" and "usb attach|detach DEVICE"
// lines, handed to the device stand-ins.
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
        /// The named device plugged into (or pulled out of) the USB port; false when the device has no USB link
        /// </summary>
        public static bool Usb(string device, bool attach)
        {
            if (!string.Equals(device, "rfid", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (attach)
            {
                Android.Hardware.Usb.UsbManager.Attach(RfidReader.Instance.Usb);
            }
            else
            {
                Android.Hardware.Usb.UsbManager.Detach(RfidReader.Instance.Usb);
            }
            return true;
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
