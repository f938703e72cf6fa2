namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// The memory banks of a UHF transponder
    /// </summary>
    public enum Databank
    {
        NotSpecified = 0,
        Reserved = 1,
        ElectronicProductCode = 2,
        TransponderIdentifier = 3,
        User = 4
    }
}
