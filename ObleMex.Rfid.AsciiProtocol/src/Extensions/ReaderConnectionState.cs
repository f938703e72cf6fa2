namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Represents the connection state for a physical or virtual reader
    /// </summary>
    public enum ReaderConnectionState
    {
        /// <summary>
        /// Not connected
        /// </summary>
        Disconnected = 0,
        /// <summary>
        /// In the process of connecting
        /// </summary>
        Connecting = 1,
        /// <summary>
        /// Connected and ready for use
        /// </summary>
        Connected = 2,
        /// <summary>
        /// In the process of disconnecting
        /// </summary>
        Disconnecting = 3
    }
}
