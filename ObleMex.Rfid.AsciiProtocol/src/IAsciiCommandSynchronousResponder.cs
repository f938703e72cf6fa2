namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A responder that knows when the reply to its command is complete, so that a commander can
    /// wait for it.
    /// </summary>
    public interface IAsciiCommandSynchronousResponder : IAsciiCommandResponder
    {
        /// <summary>
        /// True once the terminating line of the reply has been received
        /// </summary>
        bool IsResponseFinished { get; }

        /// <summary>
        /// Forgets the previous reply before the command is sent again
        /// </summary>
        void ClearLastResponse();
    }
}
