// Stand-in for the built-in Honeywell barcode imager that Lanlavo.Honeywell.HoneywellScannerManager
// drives: it opens and closes, and the host runner's "scan honeywell CODE" reads a barcode while it
// is open.
using System;
using System.Threading.Tasks;

namespace Devices
{
    public sealed class HoneywellScanner
    {
        public static HoneywellScanner Instance { get; } = new HoneywellScanner();

        private HoneywellScanner()
        {
        }

        public string Name
        {
            get { return "Honeywell N6703 imager"; }
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Raised on a scanner thread for each barcode read
        /// </summary>
        public event EventHandler<string> BarcodeRead;

        public Task OpenAsync()
        {
            return Task.Run(() => { IsOpen = true; });
        }

        public Task CloseAsync()
        {
            return Task.Run(() => { IsOpen = false; });
        }

        /// <summary>
        /// The trigger is pulled over a barcode; returns false when the scanner is closed
        /// </summary>
        public bool Scan(string code)
        {
            var handler = BarcodeRead;
            if (!IsOpen || handler == null)
            {
                return false;
            }
            Task.Run(() => handler(this, code));
            return true;
        }
    }
}
