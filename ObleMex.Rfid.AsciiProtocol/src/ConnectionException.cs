using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Reports a failure of the connection to a reader
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
