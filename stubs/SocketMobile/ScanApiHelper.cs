// Stand-in for the Socket Mobile ScanAPI helper (SocketMobileHelper.ScanApiHelper) and the
// Bluetooth barcode scanner it serves: Open starts the API and reports the paired scanner's
// arrival; the host runner's "scan socketmobile CODE" delivers a decoded barcode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ElriZo.ScanAPI;

namespace SocketMobileHelper
{
    public class DeviceInfo
    {
        public DeviceInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ScanApiHelper
    {
        public interface ScanApiHelperNotification
        {
            void OnDeviceArrival(int result, DeviceInfo newDevice);

            void OnDeviceRemoval(DeviceInfo deviceRemoved);

            void OnError(int result, string errMsg);

            void OnDecodedData(DeviceInfo device, ISktScanDecodedData decodedData);

            void OnScanApiInitializeComplete(int result);

            void OnScanApiTerminated();

            void OnErrorRetrievingScanObject(int result);
        }

        /// <summary>
        /// The paired Socket Mobile scanner
        /// </summary>
        private static readonly DeviceInfo scanner = new DeviceInfo("Socket S740 [E2D4A6]");
        private static readonly List<ScanApiHelper> opened = new List<ScanApiHelper>();

        private readonly List<DeviceInfo> devices = new List<DeviceInfo>();
        private ScanApiHelperNotification notification;
        private bool open;

        public void SetNotification(ScanApiHelperNotification notification)
        {
            this.notification = notification;
        }

        public bool IsScanApiOpen()
        {
            return open;
        }

        public bool IsDeviceConnected()
        {
            lock (devices)
            {
                return devices.Count > 0;
            }
        }

        public List<DeviceInfo> GetDevicesList()
        {
            lock (devices)
            {
                return devices.ToList();
            }
        }

        /// <summary>
        /// Starts the API; completion and the scanner's arrival are reported from another thread
        /// </summary>
        public void Open()
        {
            open = true;
            lock (opened)
            {
                opened.Add(this);
            }
            Task.Run(() =>
            {
                Notify(n => n.OnScanApiInitializeComplete(0));
                lock (devices)
                {
                    if (!open || devices.Contains(scanner))
                    {
                        return;
                    }
                    devices.Add(scanner);
                }
                Notify(n => n.OnDeviceArrival(0, scanner));
            });
        }

        public void Close()
        {
            open = false;
            lock (opened)
            {
                opened.Remove(this);
            }
            bool removed;
            lock (devices)
            {
                removed = devices.Remove(scanner);
            }
            if (removed)
            {
                Notify(n => n.OnDeviceRemoval(scanner));
            }
            Notify(n => n.OnScanApiTerminated());
        }

        /// <summary>
        /// The scanner reads a barcode; returns false when no open API has it connected
        /// </summary>
        public static bool Scan(string code)
        {
            ScanApiHelper[] helpers;
            lock (opened)
            {
                helpers = opened.ToArray();
            }
            bool delivered = false;
            foreach (var helper in helpers.Where(h => h.IsDeviceConnected()))
            {
                helper.Notify(n => n.OnDecodedData(scanner, new DecodedData(code)));
                delivered = true;
            }
            return delivered;
        }

        private void Notify(Action<ScanApiHelperNotification> call)
        {
            var target = notification;
            if (target != null)
            {
                call(target);
            }
        }

        /// <summary>
        /// Every barcode reports the Code 128 symbology in this stub, whatever it encodes, whereas
        /// the Socket Mobile decoded data names the symbology that was actually read.
        /// </summary>
        private sealed class DecodedData : Java.Lang.Object, ISktScanDecodedData
        {
            private readonly char[] data;

            public DecodedData(string code)
            {
                data = code.ToCharArray();
            }

            public int DataSize
            {
                get { return data.Length; }
            }

            public string SymbologyName
            {
                get { return "Code 128"; }
            }

            public char[] GetData()
            {
                return (char[])data.Clone();
            }
        }
    }
}
