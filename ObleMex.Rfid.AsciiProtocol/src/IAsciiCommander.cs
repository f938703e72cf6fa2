namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Sends commands to a reader and hands the received lines to responders
    /// </summary>
    public interface IAsciiCommander
    {
        /// <summary>
        /// Sends the command and blocks until <paramref name="responder"/> has seen the end of the
        /// reply.
        /// </summary>
        void ExecuteCommand(IAsciiCommand command, IAsciiCommandSynchronousResponder responder);
    }
}
