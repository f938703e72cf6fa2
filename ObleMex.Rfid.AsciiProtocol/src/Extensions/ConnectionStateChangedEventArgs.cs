using System;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Provides data and state for events which are raised when the connection state changes
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the reader and state as they were when the event was raised, even if the manager
        /// has moved on by the time handlers run.
        /// </summary>
        public ConnectionStateChangedEventArgs(INamedReader reader, ReaderConnectionState state)
        {
            Reader = reader;
            ConnectionState = state;
        }

        /// <summary>
        /// Reader associated with the connection state change
        /// </summary>
        public INamedReader Reader { get; private set; }

        /// <summary>
        /// The current connection state
        /// </summary>
        public ReaderConnectionState ConnectionState { get; private set; }
    }
}
