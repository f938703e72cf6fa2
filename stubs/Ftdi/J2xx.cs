// Stand-in for the FTDI D2xx Android driver binding (Com.Ftdi.J2xx): finds FTDI devices (vendor
// 0x0403) on the stand-in USB port and opens their serial link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Hardware.Usb;

namespace Com.Ftdi.J2xx
{
    public partial class D2xxManager : Java.Lang.Object
    {
        private const int FtdiVendorId = 0x0403;
        private static readonly D2xxManager instance = new D2xxManager();
        private List<UsbDevice> deviceInfoList = new List<UsbDevice>();

        public static D2xxManager GetInstance(Context context)
        {
            return instance;
        }

        public bool IsFtDevice(UsbDevice device)
        {
            return device != null && device.VendorId == FtdiVendorId;
        }

        /// <summary>
        /// Lists the attached FTDI devices for OpenByIndex; returns how many there are
        /// </summary>
        public int CreateDeviceInfoList(Context context)
        {
            deviceInfoList = new UsbManager().DeviceList.Values.Where(IsFtDevice).ToList();
            return deviceInfoList.Count;
        }

        /// <summary>
        /// Opens the device at <paramref name="index"/> of the last list; null when there is none
        /// </summary>
        public FT_Device OpenByIndex(Context context, int index, DriverParameters parameters)
        {
            if (index < 0 || index >= deviceInfoList.Count)
            {
                return null;
            }
            var link = deviceInfoList[index].Open();
            return new FT_Device(link.Item1, link.Item2);
        }

        public partial class D2xxException : Exception
        {
            public D2xxException(string message) : base(message)
            {
            }
        }

        public partial class DriverParameters : Java.Lang.Object
        {
        }
    }

    /// <summary>
    /// An open FTDI serial device: bytes the device sends are buffered until read
    /// </summary>
    public partial class FT_Device : Java.Lang.Object
    {
        private readonly Stream input;
        private readonly Stream output;
        private readonly Queue<byte> received = new Queue<byte>();

        internal FT_Device(Stream input, Stream output)
        {
            this.input = input;
            this.output = output;
            IsOpen = true;
            Task.Factory.StartNew(Pump, TaskCreationOptions.LongRunning);
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Bytes waiting to be read
        /// </summary>
        public int QueueStatus
        {
            get
            {
                lock (received)
                {
                    return received.Count;
                }
            }
        }

        public bool SetLatencyTimer(byte latency) { return IsOpen; }

        public bool SetBitMode(byte mask, byte mode) { return IsOpen; }

        public bool SetBaudRate(int baudRate) { return IsOpen; }

        public bool SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { return IsOpen; }

        public bool SetFlowControl(short flowControl, byte xon, byte xoff) { return IsOpen; }

        public bool SetDtr() { return IsOpen; }

        public bool SetRts() { return IsOpen; }

        public int Write(byte[] data)
        {
            output.Write(data, 0, data.Length);
            output.Flush();
            return data.Length;
        }

        /// <summary>
        /// Takes up to <paramref name="length"/> waiting bytes; returns how many were taken
        /// </summary>
        public int Read(byte[] data, int length)
        {
            lock (received)
            {
                int count = Math.Min(Math.Min(length, data.Length), received.Count);
                for (int i = 0; i < count; i++)
                {
                    data[i] = received.Dequeue();
                }
                return count;
            }
        }

        // The link to the device ends first, so the device ends its side and the pump's read
        // returns (a pipe can't be closed under a blocked read).
        public void Close()
        {
            IsOpen = false;
            output.Dispose();
            input.Dispose();
        }

        private void Pump()
        {
            var buffer = new byte[512];
            try
            {
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            received.Enqueue(buffer[i]);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
