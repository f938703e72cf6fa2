namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Takes part in handling the lines received from a reader
    /// </summary>
    public interface IAsciiCommandResponder
    {
        /// <summary>
        /// Offers a received line; returns true when the line was handled, so that responders
        /// further down the chain do not see it.
        /// </summary>
        bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable);
    }
}
