// Stand-in for Mono.Android's Android.Hardware.Usb: the device's USB host port, with nothing attached
// unless a device stand-in is plugged in (Attach) and until it is pulled out (Detach); the system
// broadcasts each (USB_DEVICE_ATTACHED, USB_DEVICE_DETACHED, the device in ExtraDevice).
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
                if (attached.Contains(device))
                {
                    return;
                }
                attached.Add(device);
            }
            Broadcast("android.hardware.usb.action.USB_DEVICE_ATTACHED", device);
        }

        /// <summary>
        /// Pulls a device out of the USB port: its serial link ends
        /// </summary>
        public static void Detach(UsbDevice device)
        {
            lock (attached)
            {
                if (!attached.Remove(device))
                {
                    return;
                }
            }
            device.Unplug();
            Broadcast("android.hardware.usb.action.USB_DEVICE_DETACHED", device);
        }

        private static void Broadcast(string action, UsbDevice device)
        {
            var intent = new Android.Content.Intent(action);
            intent.PutExtra(ExtraDevice, device);
            Android.App.ActivityThread.SendBroadcast(Android.App.Application.Context, intent);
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

    public partial class UsbDevice : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly Func<Tuple<Stream, Stream>> open;
        private Tuple<Stream, Stream> link;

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
            return link = open();
        }

        // The cable is pulled: the open link ends, the way to the device first (as FT_Device.Close).
        internal void Unplug()
        {
            var l = link;
            link = null;
            if (l != null)
            {
                l.Item2.Dispose();
                l.Item1.Dispose();
            }
        }
    }
}
