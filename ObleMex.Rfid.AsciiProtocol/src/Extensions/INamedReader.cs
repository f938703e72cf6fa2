namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Interface supported by back-ends which are identifiable to the end user by a standard name
    /// </summary>
    public interface INamedReader
    {
        /// <summary>
        /// Name for use in front-ends
        /// </summary>
        string DisplayName { get; }
        /// <summary>
        /// Info line
        /// </summary>
        string DisplayInfoLine { get; }
    }
}
