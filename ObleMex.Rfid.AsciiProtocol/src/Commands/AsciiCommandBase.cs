using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// A reader command: its line is the command name followed by " -option value" parameters,
    /// and its reply runs from "CS: &lt;command line&gt;" to "OK:" or "ER: &lt;code&gt;".
    /// </summary>
    /// <remarks>
    /// The reader keeps the parameters of each command; parameters left unspecified keep their
    /// stored value. ResetParameters ("-x") restores the defaults first, TakeNoAction ("-n")
    /// stores the parameters without running the command.
    /// </remarks>
    public abstract class AsciiCommandBase : IAsciiCommand
    {
        protected AsciiCommandBase(string commandName)
        {
            CommandName = commandName;
            Response = new AsciiCommandResponder(this);
        }

        /// <summary>
        /// The command's name, e.g. ".iv"
        /// </summary>
        public string CommandName { get; private set; }

        /// <summary>
        /// Store the parameters on the reader without running the command
        /// </summary>
        public bool TakeNoAction { get; set; }

        /// <summary>
        /// Restore the command's default parameters on the reader before applying these
        /// </summary>
        public bool ResetParameters { get; set; }

        /// <summary>
        /// The outcome of the last reply and its started and complete events
        /// </summary>
        public AsciiCommandResponder Response { get; private set; }

        /// <summary>
        /// Parses the reply to this command, whether it was executed or the reader started it on
        /// its own (a trigger press)
        /// </summary>
        public IAsciiCommandSynchronousResponder Responder
        {
            get { return Response; }
        }

        public string CommandLine
        {
            get
            {
                var line = new StringBuilder(CommandName);
                if (ResetParameters)
                {
                    line.Append(" -x");
                }
                AppendParameters(line);
                if (TakeNoAction)
                {
                    line.Append(" -n");
                }
                return line.ToString();
            }
        }

        /// <summary>
        /// Adds the command's own parameters to its line
        /// </summary>
        protected virtual void AppendParameters(StringBuilder line)
        {
        }

        /// <summary>
        /// A reply starts: forget the results of the last one
        /// </summary>
        protected internal virtual void ResponseStarted()
        {
        }

        /// <summary>
        /// Handles a line of the reply other than its start and end; returns whether it was one
        /// of this command's lines
        /// </summary>
        protected internal virtual bool ProcessResponseLine(IAsciiResponseLine line)
        {
            return false;
        }

        /// <summary>
        /// The reply's terminator has arrived
        /// </summary>
        protected internal virtual void ResponseFinished()
        {
        }

        protected static void Append(StringBuilder line, string option, TriState value)
        {
            if (value != TriState.NotSpecified)
            {
                line.Append(" -").Append(option).Append(value == TriState.Yes ? " on" : " off");
            }
        }

        protected static void Append(StringBuilder line, string option, string value)
        {
            if (value != null)
            {
                line.Append(" -").Append(option).Append(' ').Append(value);
            }
        }

        protected static void Append(StringBuilder line, string option, int? value)
        {
            if (value.HasValue)
            {
                Append(line, option, value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The parameter value naming a memory bank, or null for NotSpecified
        /// </summary>
        protected static string BankCode(Databank bank)
        {
            switch (bank)
            {
                case Databank.Reserved: return "res";
                case Databank.ElectronicProductCode: return "epc";
                case Databank.TransponderIdentifier: return "tid";
                case Databank.User: return "usr";
                default: return null;
            }
        }
    }
}
