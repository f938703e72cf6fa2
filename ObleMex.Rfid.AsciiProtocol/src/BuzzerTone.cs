namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// The pitch of the reader's buzzer
    /// </summary>
    public enum BuzzerTone
    {
        NotSpecified = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }
}
