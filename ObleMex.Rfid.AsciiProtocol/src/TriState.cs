namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A switch parameter of a command; NotSpecified leaves the reader's current setting
    /// </summary>
    public enum TriState
    {
        NotSpecified = 0,
        Yes = 1,
        No = 2
    }
}
