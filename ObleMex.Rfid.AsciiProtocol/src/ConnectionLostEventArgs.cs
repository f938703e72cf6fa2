using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Provides the failure for the <see cref="IAsciiSerialTransport.ConnectionLost"/> event
    /// </summary>
    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(ConnectionException exception)
        {
            Exception = exception;
        }

        /// <summary>
        /// The failure that ended the connection
        /// </summary>
        public ConnectionException Exception { get; private set; }
    }
}
