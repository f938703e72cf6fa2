// Stand-in for the GalteTec Bluetooth barcode and NFC scanner and for the Java classes of its SDK
// (com.GalteTec.PMSyncService SendCommand and BluetoothChatService), which the binding in part 001
// reaches through the Java.Interop stand-in. The host runner's "scan galtetec CODE" reads a
// barcode; "scan galtetec nfc:HEX" reads an NFC tag's id.
using System;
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

        private GalteTecChatService link;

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
                var packet = new byte[id.Length + 1];
                packet[0] = (byte)id.Length;
                Array.Copy(id, 0, packet, 1, id.Length);
                GalteTecSendCommand.Received(GalteTecSendCommand.NfcData, packet);
            }
            else
            {
                GalteTecSendCommand.Received(GalteTecSendCommand.BarcodeData, Encoding.UTF8.GetBytes(code + "\r\n"));
            }
            return true;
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
    /// scanner's data is posted to
    /// </summary>
    [JniClass("com/GalteTec/PMSyncService/SendCommand")]
    internal sealed class GalteTecSendCommand
    {
        public const int BarcodeData = 2;
        public const int NfcData = 16;

        private static object mBluetoothChatService;
        private static Handler mHandler;

        public static void SendCommandInit(GalteTecChatService service, Handler handler)
        {
            mBluetoothChatService = service;
            mHandler = handler;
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

        public void start()
        {
            GalteTecScanner.Instance.Detach(this);
            SetState(StateListen);
        }

        public void connect(Android.Bluetooth.BluetoothDevice device)
        {
            SetState(StateConnecting);
            string name = device.Name;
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
