namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A command that can be sent to a reader as one line
    /// </summary>
    public interface IAsciiCommand
    {
        /// <summary>
        /// The command line to send, e.g. ".iv -r on -o 29"
        /// </summary>
        string CommandLine { get; }
    }
}
