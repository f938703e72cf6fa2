/*
 * Feeds a 16-byte LineRingBuffer a reply in arbitrary pieces. ReadLine returns only lines ended by
 * CR LF, with the terminator stripped, and null until such a line is complete.
 */
using System.Text;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using Xunit;

namespace Tests.Rfid
{
    public class LineRingBufferTests
    {
        [Fact]
        public void ReplyInPiecesIsSplitIntoWholeLines()
        {
            var buffer = LineRingBuffer.LineRingBufferResponse(16);
            void Add(string s) { var b = Encoding.UTF8.GetBytes(s); buffer.EnsureSpace(b.Length); buffer.Enqueue(b, 0, b.Length); }

            Add("CS: .iv\r");
            Assert.Null(buffer.ReadLine());
            Add("\nEP: 3000E2001234\r\nO");
            Assert.Equal("CS: .iv", buffer.ReadLine());
            Assert.Equal("EP: 3000E2001234", buffer.ReadLine());
            Assert.Null(buffer.ReadLine());
            Add("K:\r\n");
            Assert.Equal("OK:", buffer.ReadLine());
            Assert.Equal(0, buffer.NumberOfLines);
            // A carriage return that no line feed follows ends no line; one that does, does.
            Add("ER:\r\r\n");
            // "\r\r\n" ends at the CR LF, so the first CR stays in the line.
            Assert.Equal("ER:\r", buffer.ReadLine());
            Add("\rX\n");
            Assert.Equal(0, buffer.NumberOfLines);
        }
    }
}
