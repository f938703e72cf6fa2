using System;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Scans a barcode with the reader's imager (".bc"); each decoded barcode comes as "BC: text"
    /// </summary>
    public class BarcodeCommand : AsciiCommandBase
    {
        public BarcodeCommand()
            : base(".bc")
        {
        }

        /// <summary>
        /// Raised for each barcode of a reply
        /// </summary>
        public event EventHandler<BarcodeEventArgs> BarcodeReceived;

        protected internal override bool ProcessResponseLine(IAsciiResponseLine line)
        {
            if (line.Header == "BC")
            {
                var handler = BarcodeReceived;
                if (handler != null)
                {
                    handler(this, new BarcodeEventArgs(line.Value));
                }
                return true;
            }
            return false;
        }
    }
}
