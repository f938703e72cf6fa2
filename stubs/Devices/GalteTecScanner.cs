// Stand-in for the GalteTec Bluetooth barcode and NFC scanner and for the Java classes of its SDK
// (com.GalteTec.PMSyncService SendCommand and BluetoothChatService), which the binding
// (Com.GalteTec.PMSyncService/) reaches through the Java.Interop stand-in. The host runner's "scan galtetec CODE" reads a
// barcode; "scan galtetec nfc:HEX" presents an NFC tag with that id and reads it. The scanner keeps
// the settings it is sent, the barcodes it read, and the presented tag's memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Java.Interop;

namespace Devices
{
    public sealed class GalteTecScanner
    {
        public static GalteTecScanner Instance { get; } = new GalteTecScanner();

        // The scanner's own values; its memory holds the barcodes it read
        internal const string Firmware = "1.0.0";
        internal const string SerialNumber = "SN000001";
        internal const string PartNumber = "PN-100";
        internal const int ScannerType = 1;
        internal const int Battery = 100;
        internal const int Memory = 65536;

        private GalteTecChatService link;

        /// <summary>
        /// The settings sent to the scanner, by the name of the call that set them
        /// </summary>
        internal readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        /// <summary>
        /// The barcodes read since the memory was last reset
        /// </summary>
        internal readonly List<string> Stored = new List<string>();

        /// <summary>
        /// The tag last presented: its id, and its memory of 64 blocks of 16 bytes (4-byte pages
        /// for Ultralight reads), block 0 starting with the id
        /// </summary>
        internal byte[] TagId;
        internal byte[] Tag;

        private GalteTecScanner()
        {
        }

        /// <summary>
        /// A read: a barcode, or with "nfc:" an NFC tag's id in hex. Returns false when no app is
        /// connected.
        /// </summary>
        public bool Scan(string code)
        {
            var connected = link;
            if (connected == null || connected.getState() != GalteTecChatService.StateConnected)
            {
                return false;
            }
            if (code.StartsWith("nfc:", StringComparison.OrdinalIgnoreCase))
            {
                byte[] id = Convert.FromHexString(code.Substring(4));
                lock (this)
                {
                    if (TagId == null || !TagId.SequenceEqual(id))
                    {
                        TagId = id;
                        Tag = new byte[64 * 16];
                        id.CopyTo(Tag, 0);
                    }
                }
                GalteTecSendCommand.Received(GalteTecSendCommand.NfcData, DetectInfo());
            }
            else
            {
                lock (this)
                {
                    Stored.Add(code);
                }
                GalteTecSendCommand.Received(GalteTecSendCommand.BarcodeData, Encoding.UTF8.GetBytes(code + "\r\n"));
            }
            return true;
        }

        /// <summary>
        /// Whether <paramref name="service"/> is the connected link to the scanner
        /// </summary>
        internal bool Serves(object service)
        {
            var connected = link;
            return connected != null && connected == service && connected.getState() == GalteTecChatService.StateConnected;
        }

        internal string Address
        {
            get { return link?.Address; }
        }

        internal int FreeMemory
        {
            get { return Memory - Stored.Sum(code => code.Length + 2); }
        }

        /// <summary>
        /// The presented tag's id after its length, or null
        /// </summary>
        internal byte[] DetectInfo()
        {
            return TagId == null ? null : new[] { (byte)TagId.Length }.Concat(TagId).ToArray();
        }

        /// <summary>
        /// Bytes of the presented tag's memory, or null with no tag or out of its range
        /// </summary>
        internal byte[] Read(int offset, int length)
        {
            if (Tag == null || offset < 0 || length <= 0 || offset + length > Tag.Length)
            {
                return null;
            }
            return Tag.Skip(offset).Take(length).ToArray();
        }

        /// <summary>
        /// A raw command to the presented tag: READ (30 page) answers the 16 bytes from that 4-byte
        /// page, WRITE (A2 page b0 b1 b2 b3) writes the page and answers ACK (0A); anything else,
        /// or no tag, gets no answer (null)
        /// </summary>
        internal byte[] Exchange(byte[] command)
        {
            if (command == null || command.Length < 2)
            {
                return null;
            }
            int at = command[1] * 4;
            if (command[0] == 0x30)
            {
                return Read(at, 16);
            }
            if (command[0] != 0xA2 || command.Length < 6 || Read(at, 4) == null)
            {
                return null;
            }
            Array.Copy(command, 2, Tag, at, 4);
            return new byte[] { 0x0A };
        }

        internal void Attach(GalteTecChatService service)
        {
            link = service;
        }

        internal void Detach(GalteTecChatService service)
        {
            if (link == service)
            {
                link = null;
            }
        }
    }

    /// <summary>
    /// The Java SendCommand class: SendCommandInit keeps the link and the handler that the
    /// scanner's data is posted to; the other methods are answered by Call
    /// </summary>
    [JniClass("com/GalteTec/PMSyncService/SendCommand")]
    internal sealed class GalteTecSendCommand
    {
        public const int BarcodeData = 2;
        public const int NfcData = 16;

        // The Java static fields
        private static object mBluetoothChatService;
        private static Handler mHandler;
        private static Android.Content.Context mContext;
        private static bool mACKEnable;
        private static int ProtocolResult;
        private static char[] hexArray = "0123456789ABCDEF".ToCharArray();

        public static void SendCommandInit(GalteTecChatService service, Handler handler)
        {
            mBluetoothChatService = service;
            mHandler = handler;
        }

        public static void SendCommandInit(GalteTecChatService service, Handler handler, bool ackEnable, bool dateTimeEnable)
        {
            SendCommandInit(service, handler);
            mACKEnable = ackEnable;
            lock (GalteTecScanner.Instance)
            {
                GalteTecScanner.Instance.Settings["DateTimeEnable"] = dateTimeEnable.ToString();
            }
        }

        /// <summary>
        /// The other methods, by Java name. A setting is kept by the scanner and answered with a
        /// Result; a query answers the scanner's value; a tag call works on the presented tag's
        /// memory; data handed in (NotiASCII, PacketData) goes to the handler as a barcode's; an
        /// acknowledgement is kept as the last one sent. Without a connected scanner, or without
        /// the tag a tag call needs, the answer is Java's null (-1 for a number): a failure
        /// </summary>
        internal static object Call(string name, object[] arguments)
        {
            var scanner = GalteTecScanner.Instance;
            lock (scanner)
            {
                bool on = scanner.Serves(mBluetoothChatService);
                switch (name)
                {
                    case "SysGetBatteryStatus": return on ? GalteTecScanner.Battery : -1;
                    case "SysGetFreeMemory": return on ? scanner.FreeMemory : -1;
                    case "SysGetNumberOfStoredBarcodes": return on ? scanner.Stored.Count : -1;
                    case "SysGetScannerType": return on ? GalteTecScanner.ScannerType : -1;
                }
                if (!on)
                {
                    return null;
                }
                object done = true;
                switch (name)
                {
                    case "SysGetDeviceFWVersion":
                    case "SysGetDeviceFirstFWVersion":
                    case "BTGetFWVersion":
                    case "NFCGetFWVersion":
                        return GalteTecScanner.Firmware;
                    case "SysGetDeviceSerialNumber":
                        return GalteTecScanner.SerialNumber;
                    case "SysGetPartNumber":
                        return GalteTecScanner.PartNumber;
                    case "BTGetMACAddress":
                        return scanner.Address;
                    case "SysGetDeviceSettings":
                        string settings;
                        return scanner.Settings.TryGetValue("SysSetDeviceSettings", out settings) ? settings : "";
                    case "NFCGetDetectInfo":
                        return scanner.DetectInfo();
                    case "NFCMifareClassicReadBlock":
                        return scanner.Read(16 * (int)arguments[0], 16);
                    case "NFCMifareClassicReadSector":
                        return scanner.Read(64 * (int)arguments[0], 64);
                    case "NFCMifareULReadBlock":
                        return scanner.Read(4 * (int)arguments[0], 4 * (int)arguments[1]);
                    case "NFCTypeADataExchange":
                    case "NFCTypeBDataExchange":
                        return scanner.Exchange((byte[])arguments[0]);
                    case "NFCMifareClassicAuthenticateBlock":
                        done = scanner.Read(16 * (int)arguments[0], 16);
                        break;
                    case "NFCMifareClassicAuthenticateSector":
                        done = scanner.Read(64 * (int)arguments[0], 64);
                        break;
                    case "NFCMifareUltralightSendCommand":
                    case "NFCISO15693SendCommand":
                        var reply = scanner.Exchange((byte[])arguments[1]);
                        var response = (byte[])arguments[2];
                        if (reply != null && response != null)
                        {
                            Array.Copy(reply, response, Math.Min(reply.Length, response.Length));
                        }
                        done = reply;
                        break;
                    case "NotiASCII":
                    case "PacketData":
                        Received(BarcodeData, (byte[])arguments[0]);
                        return null;
                    case "BarcodeAKCMessage":
                    case "NFCAKCMessage":
                    case "NotificationACK":
                        scanner.Settings[name] = Text(arguments);
                        return null;
                    case "SysFactoryReset":
                        scanner.Settings.Clear();
                        break;
                    case "SysResetMemory":
                    case "SysSetResetMemory":
                        scanner.Stored.Clear();
                        break;
                    case "SysRequestAllScanData":
                        foreach (string code in scanner.Stored)
                        {
                            Received(BarcodeData, Encoding.UTF8.GetBytes(code + "\r\n"));
                        }
                        break;
                    default:
                        scanner.Settings[name] = Text(arguments);
                        break;
                }
                return done == null ? null : new GalteTecResult();
            }
        }

        private static string Text(object[] arguments)
        {
            return string.Join(",", arguments.Select(a => a is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(a, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Data from the scanner, posted to the handler as a message carrying a Java byte[]
        /// </summary>
        internal static void Received(int what, byte[] data)
        {
            var handler = mHandler;
            if (handler != null)
            {
                handler.ObtainMessage(what, data.Length, -1, new JavaArray<byte>(data)).SendToTarget();
            }
        }
    }

    /// <summary>
    /// The Java Result class, which the setting and command calls answer when the scanner took them
    /// </summary>
    [JniClass("com/GalteTec/PMSyncService/Result")]
    internal sealed class GalteTecResult
    {
    }

    /// <summary>
    /// The Java BluetoothChatService class: listens, connects to the scanner, and posts its state
    /// (message 1, Arg1 = state) and the device's name (message 4, "device_name")
    /// </summary>
    [JniClass("com/GalteTec/PMSyncService/BluetoothChatService")]
    internal sealed class GalteTecChatService
    {
        public const int StateNone = 0;
        public const int StateListen = 1;
        public const int StateConnecting = 2;
        public const int StateConnected = 3;

        private readonly Handler handler;
        private int state;

        public GalteTecChatService(Android.Content.Context context, Handler handler)
        {
            this.handler = handler;
        }

        public int getState()
        {
            return state;
        }

        /// <summary>
        /// The address of the device it connected to
        /// </summary>
        internal string Address { get; private set; }

        public void start()
        {
            GalteTecScanner.Instance.Detach(this);
            SetState(StateListen);
        }

        public void connect(Android.Bluetooth.BluetoothDevice device)
        {
            SetState(StateConnecting);
            string name = device.Name;
            Address = device.Address;
            Task.Run(() =>
            {
                GalteTecScanner.Instance.Attach(this);
                var message = handler.ObtainMessage(4);
                message.Data.PutString("device_name", name);
                handler.SendMessage(message);
                SetState(StateConnected);
            });
        }

        private void SetState(int value)
        {
            state = value;
            handler.ObtainMessage(1, value, -1).SendToTarget();
        }
    }
}
