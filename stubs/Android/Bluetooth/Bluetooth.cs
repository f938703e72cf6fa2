// Stand-in for Mono.Android's Android.Bluetooth: the adapter's paired devices are device stand-ins
// (stubs/Devices), and an RFCOMM socket's streams are a serial link to that device. Bluetooth is on
// until the host turns it off (SetEnabled): then no device is listed or reached, and links end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Devices;

namespace Android.Bluetooth
{
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    public sealed partial class BluetoothAdapter : Java.Lang.Object
    {
        private static readonly BluetoothAdapter defaultAdapter = new BluetoothAdapter();
        private readonly List<BluetoothDevice> paired = new List<BluetoothDevice>();
        private static readonly List<BluetoothSocket> connected = new List<BluetoothSocket>();
        private static bool enabled = true;

        private BluetoothAdapter()
        {
            // The device's one paired device: the RFID reader
            paired.Add(new BluetoothDevice(RfidReader.Instance));
        }

        public static BluetoothAdapter DefaultAdapter
        {
            get { return defaultAdapter; }
        }

        /// <summary>
        /// Turns Bluetooth on or off in the device's settings; off ends the open links
        /// </summary>
        public static void SetEnabled(bool on)
        {
            BluetoothSocket[] open;
            lock (connected)
            {
                enabled = on;
                open = on ? new BluetoothSocket[0] : connected.ToArray();
                if (!on)
                {
                    connected.Clear();
                }
            }
            foreach (var socket in open)
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Keeps a connected socket, or refuses it while Bluetooth is off
        /// </summary>
        internal static bool Connected(BluetoothSocket socket)
        {
            lock (connected)
            {
                if (enabled)
                {
                    connected.Add(socket);
                }
                return enabled;
            }
        }

        /// <summary>
        /// The paired devices; none while Bluetooth is off
        /// </summary>
        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                lock (paired)
                {
                    return enabled ? paired.ToArray() : new BluetoothDevice[0];
                }
            }
        }
    }

    public sealed partial class BluetoothDevice : Java.Lang.Object
    {
        private readonly IBluetoothPeer peer;

        public BluetoothDevice(IBluetoothPeer peer)
        {
            this.peer = peer;
        }

        public string Name
        {
            get { return peer.Name; }
        }

        public string Address
        {
            get { return peer.Address; }
        }

        public Bond BondState
        {
            get { return Bond.Bonded; }
        }

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid)
        {
            return new BluetoothSocket(peer, uuid.ToString());
        }
    }

    public sealed partial class BluetoothSocket : Java.Lang.Object
    {
        private readonly IBluetoothPeer peer;
        private readonly string serviceUuid;

        internal BluetoothSocket(IBluetoothPeer peer, string serviceUuid)
        {
            this.peer = peer;
            this.serviceUuid = serviceUuid;
        }

        public Stream InputStream { get; private set; }

        public Stream OutputStream { get; private set; }

        public Task ConnectAsync()
        {
            return Task.Run(() =>
            {
                Stream input, output;
                if (!BluetoothAdapter.Connected(this) || !peer.Accept(serviceUuid, out input, out output))
                {
                    throw new IOException("read failed, socket might closed or timeout: service " + serviceUuid + " not found on " + peer.Address);
                }
                InputStream = input;
                OutputStream = output;
            });
        }

        public void Close()
        {
            if (InputStream != null)
            {
                InputStream.Dispose();
            }
            if (OutputStream != null)
            {
                OutputStream.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }
}
