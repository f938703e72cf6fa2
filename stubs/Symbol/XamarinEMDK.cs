// Stand-in for Zebra's EMDK for Xamarin (Symbol.XamarinEMDK, .Barcode) and the built-in imager it
// drives: the manager opens asynchronously, an enabled scanner reports Idle, a pending read is
// answered by the host runner's "scan emdk CODE".
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Symbol.XamarinEMDK.Barcode;

namespace Symbol.XamarinEMDK
{
    public partial class EMDKManager : Java.Lang.Object
    {
        public enum FEATURE_TYPE
        {
            Barcode
        }

        public interface IEMDKListener
        {
            void OnOpened(EMDKManager manager);

            void OnClosed();
        }

        private BarcodeManager barcodeManager;

        private EMDKManager()
        {
        }

        /// <summary>
        /// Opens the EMDK; the listener hears of it later, on another thread
        /// </summary>
        public static void GetEMDKManager(Context context, IEMDKListener listener)
        {
            var manager = new EMDKManager();
            Task.Run(() => listener.OnOpened(manager));
        }

        public Java.Lang.Object GetInstance(FEATURE_TYPE feature)
        {
            return barcodeManager ?? (barcodeManager = new BarcodeManager());
        }

        public void Release()
        {
            if (barcodeManager != null)
            {
                barcodeManager.Release();
                barcodeManager = null;
            }
        }
    }
}

namespace Symbol.XamarinEMDK.Barcode
{
    public partial class ScannerException : Exception
    {
        public ScannerException(string message) : base(message)
        {
        }
    }

    public enum ScannerResults
    {
        Success,
        Failure
    }

    public partial class BarcodeManager : Java.Lang.Object
    {
        public enum ConnectionState
        {
            Connected,
            Disconnected
        }

        public enum DeviceIdentifier
        {
            Default
        }

        public partial class ScannerConnectionEventArgs : EventArgs
        {
            public ScannerConnectionEventArgs(ConnectionState state)
            {
                P1 = state;
            }

            public ConnectionState P1 { get; private set; }
        }

        private Scanner scanner;

        /// <summary>
        /// Nothing in this stub ever raises Connection, whereas Zebra's BarcodeManager raises it
        /// when a scanner connects or disconnects.
        /// </summary>
        public event EventHandler<ScannerConnectionEventArgs> Connection;

        public Scanner GetDevice(DeviceIdentifier identifier)
        {
            return scanner ?? (scanner = new Scanner());
        }

        internal void Release()
        {
            if (scanner != null)
            {
                scanner.Release();
                scanner = null;
            }
        }
    }

    public partial class Scanner : Java.Lang.Object
    {
        public enum TriggerTypes
        {
            Hard,
            Soft
        }

        public partial class DataEventArgs : EventArgs
        {
            public DataEventArgs(ScanDataCollection data)
            {
                P0 = data;
            }

            public ScanDataCollection P0 { get; private set; }
        }

        public partial class StatusEventArgs : EventArgs
        {
            public StatusEventArgs(StatusData status)
            {
                P0 = status;
            }

            public StatusData P0 { get; private set; }
        }

        private static readonly List<Scanner> enabled = new List<Scanner>();
        private ScannerConfig config = new ScannerConfig();
        private bool released;

        public event EventHandler<DataEventArgs> Data;

        public event EventHandler<StatusEventArgs> Status;

        public bool IsEnabled { get; private set; }

        public bool IsReadPending { get; private set; }

        public TriggerTypes TriggerType { get; set; }

        /// <summary>
        /// Enables the imager; it reports Idle once ready
        /// </summary>
        public void Enable()
        {
            CheckReleased();
            IsEnabled = true;
            lock (enabled)
            {
                enabled.Add(this);
            }
            RaiseStatusLater(StatusData.ScannerStates.Idle);
        }

        public void Disable()
        {
            CheckReleased();
            IsEnabled = false;
            IsReadPending = false;
            lock (enabled)
            {
                enabled.Remove(this);
            }
            RaiseStatusLater(StatusData.ScannerStates.Disabled);
        }

        /// <summary>
        /// Waits for the trigger; reports Waiting from another thread
        /// </summary>
        public void Read()
        {
            CheckReleased();
            if (!IsEnabled)
            {
                throw new ScannerException("Scanner is not enabled");
            }
            if (!IsReadPending)
            {
                IsReadPending = true;
                RaiseStatusLater(StatusData.ScannerStates.Waiting);
            }
        }

        public void CancelRead()
        {
            CheckReleased();
            IsReadPending = false;
        }

        public void Release()
        {
            lock (enabled)
            {
                enabled.Remove(this);
            }
            IsEnabled = false;
            IsReadPending = false;
            released = true;
        }

        public ScannerConfig GetConfig()
        {
            CheckReleased();
            return config;
        }

        public void SetConfig(ScannerConfig value)
        {
            CheckReleased();
            if (IsReadPending)
            {
                throw new ScannerException("A read is pending");
            }
            config = value;
        }

        /// <summary>
        /// The trigger is pulled over a barcode: the enabled scanner with a pending read reports
        /// Scanning, the data, then Idle. Returns false when no read was pending.
        /// </summary>
        public static bool Scan(string code)
        {
            Scanner target = null;
            lock (enabled)
            {
                target = enabled.Find(s => s.IsReadPending);
            }
            if (target == null)
            {
                return false;
            }
            target.IsReadPending = false;
            Task.Run(() =>
            {
                target.RaiseStatus(StatusData.ScannerStates.Scanning);
                var handler = target.Data;
                if (handler != null)
                {
                    handler(target, new DataEventArgs(new ScanDataCollection(ScannerResults.Success, code)));
                }
                target.RaiseStatus(StatusData.ScannerStates.Idle);
            });
            return true;
        }

        private void CheckReleased()
        {
            if (released)
            {
                throw new ScannerException("Scanner has been released");
            }
        }

        private void RaiseStatusLater(StatusData.ScannerStates state)
        {
            Task.Run(() => RaiseStatus(state));
        }

        private void RaiseStatus(StatusData.ScannerStates state)
        {
            var handler = Status;
            if (handler != null)
            {
                handler(this, new StatusEventArgs(new StatusData(state)));
            }
        }
    }

    public partial class ScanDataCollection : Java.Lang.Object
    {
        private readonly List<ScanData> data = new List<ScanData>();

        public ScanDataCollection(ScannerResults result, string code)
        {
            Result = result;
            data.Add(new ScanData(code));
        }

        public ScannerResults Result { get; private set; }

        public IList<ScanData> GetScanData()
        {
            return data.AsReadOnly();
        }

        public partial class ScanData : Java.Lang.Object
        {
            public ScanData(string data)
            {
                Data = data;
            }

            public string Data { get; private set; }
        }
    }

    public partial class StatusData : Java.Lang.Object
    {
        public enum ScannerStates
        {
            Idle,
            Scanning,
            Waiting,
            Disabled
        }

        public StatusData(ScannerStates state)
        {
            State = state;
        }

        public ScannerStates State { get; private set; }
    }

    public partial class ScannerConfig : Java.Lang.Object
    {
        public DecoderParameters DecoderParams { get; } = new DecoderParameters();

        public partial class DecoderParameters
        {
            public Decoder Aztec { get; } = new Decoder();
            public Decoder Code11 { get; } = new Decoder();
            public Decoder Code128 { get; } = new Decoder();
            public Decoder Code39 { get; } = new Decoder();
            public Decoder Code93 { get; } = new Decoder();
            public Decoder DataMatrix { get; } = new Decoder();
        }

        public partial class Decoder
        {
            public bool Enabled { get; set; }
        }
    }
}
