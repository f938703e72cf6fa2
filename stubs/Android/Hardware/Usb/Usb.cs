// Stand-in for Mono.Android's Android.Hardware.Usb: the device's USB host port, with nothing attached
// unless a device stand-in is plugged in (Attach).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Hardware.Usb
{
    public partial class UsbManager : Java.Lang.Object
    {
        public const string ExtraDevice = "device";

        private static readonly List<UsbDevice> attached = new List<UsbDevice>();

        /// <summary>
        /// Plugs a device into the USB port
        /// </summary>
        public static void Attach(UsbDevice device)
        {
            lock (attached)
            {
                attached.Add(device);
            }
        }

        /// <summary>
        /// The attached devices by their device name
        /// </summary>
        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                lock (attached)
                {
                    return attached.ToDictionary(d => d.DeviceName);
                }
            }
        }

        /// <summary>
        /// The user grants access to every attached device
        /// </summary>
        public bool HasPermission(UsbDevice device)
        {
            lock (attached)
            {
                return attached.Contains(device);
            }
        }
    }

    public partial class UsbDevice : Java.Lang.Object
    {
        private readonly Func<Tuple<Stream, Stream>> open;

        /// <summary>
        /// A device whose serial link <paramref name="open"/> gives (what it sends, what it
        /// receives)
        /// </summary>
        public UsbDevice(string deviceName, int vendorId, Func<Tuple<Stream, Stream>> open)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            this.open = open;
        }

        public string DeviceName { get; private set; }

        public int VendorId { get; private set; }

        internal Tuple<Stream, Stream> Open()
        {
            return open();
        }
    }
}
