namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A received line split into header and value
    /// </summary>
    public class AsciiResponseLine : IAsciiResponseLine
    {
        private readonly string fullLine;

        /// <summary>
        /// Splits "EP: 3000E200" into "EP" and "3000E200"; a line whose first colon does not
        /// follow a short header keeps an empty header and the whole line as its value.
        /// </summary>
        public AsciiResponseLine(string line)
        {
            fullLine = line ?? string.Empty;
            Header = string.Empty;
            Value = fullLine;
            int colon = fullLine.IndexOf(':');
            if (colon > 0 && colon <= 3)
            {
                Header = fullLine.Substring(0, colon).Trim();
                Value = fullLine.Substring(colon + 1).Trim();
            }
        }

        public string Header { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            return fullLine;
        }
    }
}
