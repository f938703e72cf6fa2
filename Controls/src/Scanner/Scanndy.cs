using System;
using System.Collections.Generic;
using System.Text;
using Common;
using UI;

namespace Panmobile
{
    /// <summary>
    /// Connects the Panmobil smartSCANNDY for the "Scanndy/*" preferences and hands its reads to
    /// the current activity: the link speaks SComP frames or text lines (UseSComP), the data is
    /// decoded with the chosen code page (Language), zero bytes become spaces or end the text
    /// (NullToSpace), and at most UserReadLen bytes are used (0 = all).
    /// </summary>
    public class Scanndy
    {
        private static readonly Scanndy _Instance = new Scanndy();

        private readonly Devices.ScanndyReader _Reader = Devices.ScanndyReader.Instance;
        private readonly List<byte> _Pending = new List<byte>();
        private bool _UseSComP;
        private string _State = "Disabled";

        public static Scanndy Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Raised, possibly on another thread, when State or Device change
        /// </summary>
        public event EventHandler Changed;

        public bool Ready { get; private set; }

        public string State
        {
            get { return _State; }
        }

        public string Device
        {
            get { return Ready ? _Reader.Name : ""; }
        }

        /// <summary>
        /// Applies the stored enable flag at start
        /// </summary>
        public static void Load()
        {
            _Instance.Enable(Preferences.Bool("Scanndy", "Enable", false));
        }

        public void Enable(bool enable)
        {
            _Reader.Disconnect();
            Ready = false;
            if (!enable)
            {
                SetState("Disabled");
                return;
            }
            _UseSComP = Preferences.Bool("Scanndy", "UseSComP", false);
            SetState("Connecting");
            _Reader.ConnectAsync(_UseSComP, Received).ContinueWith(t =>
            {
                Ready = !t.IsFaulted;
                SetState(Ready ? "Connected" : "Not connected");
            });
        }

        private void SetState(string state)
        {
            _State = state;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gathers link bytes into whole reads: an SComP frame (STX, length, data, ETX) or a line
        /// ended by CR
        /// </summary>
        private void Received(byte[] data)
        {
            var reads = new List<byte[]>();
            lock (_Pending)
            {
                _Pending.AddRange(data);
                while (true)
                {
                    if (_UseSComP)
                    {
                        int start = _Pending.IndexOf(Devices.ScanndyReader.Stx);
                        if (start < 0 || _Pending.Count < start + 3 || _Pending.Count < start + 3 + _Pending[start + 1])
                            break;
                        int length = _Pending[start + 1];
                        if (_Pending[start + 2 + length] == Devices.ScanndyReader.Etx)
                            reads.Add(_Pending.GetRange(start + 2, length).ToArray());
                        _Pending.RemoveRange(0, start + 3 + length);
                    }
                    else
                    {
                        int end = _Pending.IndexOf(0x0D);
                        if (end < 0)
                            break;
                        reads.Add(_Pending.GetRange(0, end).ToArray());
                        _Pending.RemoveRange(0, end + 1);
                    }
                }
            }
            foreach (var read in reads)
            {
                var text = Decode(read);
                if (string.IsNullOrEmpty(text))
                    continue;
                var act = DrabelioActivity.CurrentActivity;
                if (act != null)
                    act.Top.Post(() =>
                    {
                        DrabelioActivity.CurrentActivity.BarcodeScan(text, true);
                    });
            }
        }

        private string Decode(byte[] read)
        {
            int length = Preferences.Int("Scanndy", "UserReadLen", 16);
            if (length > 0 && read.Length > length)
                Array.Resize(ref read, length);
            if (Preferences.Bool("Scanndy", "NullToSpace", false))
            {
                for (int i = 0; i < read.Length; i++)
                    if (read[i] == 0)
                        read[i] = 32;
            }
            else
            {
                int end = Array.IndexOf(read, (byte)0);
                if (end >= 0)
                    Array.Resize(ref read, end);
            }
            var encoding = Encoding.UTF8;
            var language = Preferences.Str("Scanndy", "Language", "utf-8");
            try
            {
                if (!language.Equals("utf-8"))
                    encoding = Encoding.GetEncoding(language);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
            }
            return encoding.GetString(read).Trim();
        }
    }
}
