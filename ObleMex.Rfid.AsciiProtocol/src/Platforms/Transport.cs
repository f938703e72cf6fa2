namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Features supported by a serial transport.
    /// </summary>
    public static class Transport
    {
        /// <summary>
        /// Ensures a string has an appropriate end of line terminator.
        /// </summary>
        public static string TerminateLine(string value)
        {
            // null becomes just "\r"; text already ending in "\r" or "\n" is kept, otherwise "\r"
            // is appended, so "ver" gives "ver\r".
            if (value == null)
            {
                value = "\r";
            }
            else
            {
                if (!value.EndsWith("\r", System.StringComparison.OrdinalIgnoreCase) && !value.EndsWith("\n", System.StringComparison.OrdinalIgnoreCase))
                {
                    value += "\r";
                }
            }
            return value;
        }
    }
}
