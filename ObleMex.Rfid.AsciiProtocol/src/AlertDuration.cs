namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// How long the reader's buzzer and vibrator run for an alert
    /// </summary>
    public enum AlertDuration
    {
        NotSpecified = 0,
        Short = 1,
        Medium = 2,
        Long = 3
    }
}
