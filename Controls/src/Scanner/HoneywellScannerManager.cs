/*
 * Keeps one process-wide wrapper around the device's HoneywellScanner. The first Instance access
 * creates it, subscribes to reads, and opens the scanner when the preference is true. Enable
 * records any failure for Status, then notifies the current activity through its Top view's queue.
 */
using System;
using System.Threading.Tasks;
using Common;
using UI;

namespace Lanlavo.Honeywell
{
    /// <summary>
    /// Opens and closes the built-in Honeywell imager for the "Honeywell/Enable" preference and
    /// hands its reads to the current activity on the UI thread.
    /// </summary>
    public class HoneywellScannerManager
    {
        private static HoneywellScannerManager _Instance;

        private readonly Devices.HoneywellScanner _Scanner = Devices.HoneywellScanner.Instance;

        private string _Error;

        /// <summary>
        /// The first use opens the scanner when the preference is set; each screen's resume applies it again.
        /// </summary>
        public static HoneywellScannerManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new HoneywellScannerManager();
                    if (Preferences.Bool("Honeywell", "Enable", false))
                    {
                        // The returned task is not awaited, so the scanner may not be open yet
                        // when Instance returns.
                        _Instance.Enable(true);
                    }
                }
                return _Instance;
            }
        }

        private HoneywellScannerManager()
        {
            _Scanner.BarcodeRead += BarcodeRead;
        }

        public string Status
        {
            get
            {
                // An error from the last Enable takes precedence over the open state; Enable
                // clears it at its start, so only the latest attempt is reported.
                if (_Error != null)
                    return "Honeywell error: " + _Error;
                if (!_Scanner.IsOpen)
                    return "Honeywell not enabled";
                return _Scanner.Name + ": Ready";
            }
        }

        public async Task Enable(bool enable)
        {
            try
            {
                _Error = null;
                if (enable && !_Scanner.IsOpen)
                    await _Scanner.OpenAsync();
                else if (!enable && _Scanner.IsOpen)
                    await _Scanner.CloseAsync();
            }
            catch (Exception ex)
            {
                _Error = ex.GetMessage();
            }
            // Reached after both success and failure, so the activity hears of the new state or of
            // the error.
            StateChanged();
        }

        private void BarcodeRead(object sender, string barcode)
        {
            var act = DrabelioActivity.CurrentActivity;
            // A read that arrives while there is no current activity is dropped.
            if (act != null)
                act.Top.Post(() =>
                {
                    DrabelioActivity.CurrentActivity.BarcodeScan(barcode, true);
                });
        }

        private void StateChanged()
        {
            var act = DrabelioActivity.CurrentActivity;
            if (act != null && act.Top != null)
                act.Top.Post(() =>
                {
                    // An exception from the activity's handler is shown in a message box instead
                    // of escaping the posted callback.
                    try
                    {
                        act.HoneywellStateChanged();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex);
                    }
                });
        }
    }
}
