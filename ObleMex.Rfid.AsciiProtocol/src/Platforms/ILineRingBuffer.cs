using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Provides line based ring buffer serial transports
    /// </summary>
    public interface ILineRingBuffer : IRingBuffer
    {
        /// <summary>
        /// The encoding used for any strings.
        /// </summary>
        Encoding Encoding { get; }

        /// <summary>
        /// Indicates is any lines have been added.
        /// </summary>
        bool LinesAdded { get; set; }

        /// <summary>
        /// The number of lines in the buffer
        /// </summary>
        int NumberOfLines { get; }

        /// <summary>
        /// Reads a line from the serial data, which can be referenced by
        /// its newline character
        /// </summary>
        /// <returns>Line with the newline removed</returns>
        string ReadLine();
    }
}
