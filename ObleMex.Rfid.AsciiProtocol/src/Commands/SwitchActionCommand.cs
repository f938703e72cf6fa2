using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Sets what the reader does on a trigger press (".sa"). With asynchronous reporting on, the
    /// reader reports the trigger as "SW: single", "SW: double" or "SW: off" and sends the reply
    /// of the command it runs, unasked.
    /// </summary>
    public class SwitchActionCommand : AsciiCommandBase
    {
        public SwitchActionCommand()
            : base(".sa")
        {
        }

        /// <summary>
        /// Report trigger presses and the output of the actions they start ("-a")
        /// </summary>
        public TriState AsynchronousReportingEnabled { get; set; }

        /// <summary>
        /// The action of a single press ("-s")
        /// </summary>
        public SwitchAction SinglePressAction { get; set; }

        /// <summary>
        /// The action of a double press ("-d")
        /// </summary>
        public SwitchAction DoublePressAction { get; set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "a", AsynchronousReportingEnabled);
            Append(line, "s", ActionCode(SinglePressAction));
            Append(line, "d", ActionCode(DoublePressAction));
        }

        private static string ActionCode(SwitchAction action)
        {
            switch (action)
            {
                case SwitchAction.Off: return "off";
                case SwitchAction.Inventory: return ".iv";
                case SwitchAction.Barcode: return ".bc";
                case SwitchAction.Read: return ".rd";
                default: return null;
            }
        }
    }
}
