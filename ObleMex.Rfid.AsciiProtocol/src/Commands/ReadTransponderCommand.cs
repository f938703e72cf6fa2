using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Reads a memory bank of the selected transponders (".rd"); the data arrives in each
    /// transponder's ReadData
    /// </summary>
    public class ReadTransponderCommand : TransponderCommandBase
    {
        public ReadTransponderCommand()
            : base(".rd")
        {
        }

        /// <summary>
        /// Report each transponder's RSSI ("-r")
        /// </summary>
        public TriState IncludeTransponderRssi { get; set; }

        /// <summary>
        /// Report each transponder's EPC ("-e")
        /// </summary>
        public TriState IncludeEpc { get; set; }

        /// <summary>
        /// The bank to read ("-mb")
        /// </summary>
        public Databank Bank { get; set; }

        /// <summary>
        /// Number of 16-bit words to read from the start of the bank ("-dl"); sent when above 0
        /// </summary>
        public int Length { get; set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "r", IncludeTransponderRssi);
            Append(line, "e", IncludeEpc);
            Append(line, "mb", BankCode(Bank));
            Append(line, "dl", Length > 0 ? Length : (int?)null);
            base.AppendParameters(line);
        }
    }
}
