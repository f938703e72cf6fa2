using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A line-oriented connection to a reader: lines written are commands, lines read are the
    /// reader's replies and its unsolicited output.
    /// </summary>
    public interface IAsciiSerialTransport : IDisposable
    {
        /// <summary>
        /// Raised when the connection fails while in use
        /// </summary>
        event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Raised when one or more whole lines have been received
        /// </summary>
        event EventHandler Received;

        /// <summary>
        /// True while a received line is waiting to be read
        /// </summary>
        bool IsLineAvailable { get; }

        /// <summary>
        /// Writes one line; the line terminator is added when missing
        /// </summary>
        void WriteLine(string value);

        /// <summary>
        /// Reads the next received line, without its terminator
        /// </summary>
        string ReadLine();
    }
}
