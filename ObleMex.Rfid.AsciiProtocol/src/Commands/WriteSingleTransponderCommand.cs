using System.Globalization;
using System.Linq;
using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Writes words into a memory bank of the first selected transponder (".wr"). The reply names
    /// the transponder ("EP:") and the number of words written ("WW:").
    /// </summary>
    public class WriteSingleTransponderCommand : TransponderCommandBase
    {
        public WriteSingleTransponderCommand()
            : base(".wr")
        {
        }

        /// <summary>
        /// The bank to write ("-mb")
        /// </summary>
        public Databank Bank { get; set; }

        /// <summary>
        /// The words to write, as hex, four characters a word ("-da")
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Number of words to write ("-dl")
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Word offset in the bank where writing starts ("-do")
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// True when the last reply named the transponder written to
        /// </summary>
        public bool IsTransponderFound
        {
            get { return Transponders.Any(); }
        }

        /// <summary>
        /// Words written by the last reply
        /// </summary>
        public int WordsWritten { get; private set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "mb", BankCode(Bank));
            Append(line, "do", Offset);
            Append(line, "dl", Length);
            Append(line, "da", Data ?? string.Empty);
            base.AppendParameters(line);
        }

        protected internal override void ResponseStarted()
        {
            base.ResponseStarted();
            WordsWritten = 0;
        }

        protected internal override bool ProcessResponseLine(IAsciiResponseLine line)
        {
            if (line.Header == "WW")
            {
                int words;
                if (int.TryParse(line.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out words))
                {
                    WordsWritten = words;
                }
                return true;
            }
            return base.ProcessResponseLine(line);
        }
    }
}
