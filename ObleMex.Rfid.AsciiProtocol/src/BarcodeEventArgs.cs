using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Provides the decoded text for the BarcodeReceived event
    /// </summary>
    public class BarcodeEventArgs : EventArgs
    {
        public BarcodeEventArgs(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; private set; }
    }
}
