namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// What the reader does when its trigger is pressed
    /// </summary>
    public enum SwitchAction
    {
        NotSpecified = 0,
        Off = 1,
        Inventory = 2,
        Barcode = 3,
        Read = 4
    }
}
