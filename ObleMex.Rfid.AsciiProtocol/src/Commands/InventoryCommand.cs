using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Finds the transponders in the reader's field (".iv")
    /// </summary>
    public class InventoryCommand : TransponderCommandBase
    {
        public InventoryCommand()
            : base(".iv")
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
        /// Only find the transponders, with no further action on them ("-io")
        /// </summary>
        public TriState InventoryOnly { get; set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "r", IncludeTransponderRssi);
            Append(line, "e", IncludeEpc);
            Append(line, "io", InventoryOnly);
            base.AppendParameters(line);
        }
    }
}
