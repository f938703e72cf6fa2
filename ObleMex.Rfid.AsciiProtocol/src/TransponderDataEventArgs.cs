using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Provides the transponder for the TransponderReceived events
    /// </summary>
    public class TransponderDataEventArgs : EventArgs
    {
        public TransponderDataEventArgs(TransponderData transponder)
        {
            Transponder = transponder;
        }

        public TransponderData Transponder { get; private set; }
    }
}
