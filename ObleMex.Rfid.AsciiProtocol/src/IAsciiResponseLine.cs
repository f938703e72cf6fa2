namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// One line received from a reader, split as "HH: value" into its header and value
    /// </summary>
    public interface IAsciiResponseLine
    {
        /// <summary>
        /// The header before the colon, e.g. "EP"; empty for a line without one
        /// </summary>
        string Header { get; }

        /// <summary>
        /// The text after the colon and its following space
        /// </summary>
        string Value { get; }
    }
}
