namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// What the reader reported about one transponder
    /// </summary>
    public class TransponderData
    {
        /// <summary>
        /// The EPC as hex, or null when not reported
        /// </summary>
        public string Epc { get; set; }

        /// <summary>
        /// The received signal strength in dBm, or null when not reported
        /// </summary>
        public int? Rssi { get; set; }

        /// <summary>
        /// The TID as hex, or null when not reported
        /// </summary>
        public string TransponderIdentifier { get; set; }

        /// <summary>
        /// The memory read from the transponder as hex, or null when nothing was read
        /// </summary>
        public string ReadData { get; set; }

        public override string ToString()
        {
            return "EPC " + Epc + (Rssi.HasValue ? " RSSI " + Rssi.Value : "");
        }
    }
}
