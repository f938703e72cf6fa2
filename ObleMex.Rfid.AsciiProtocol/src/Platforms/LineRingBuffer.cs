using System;
using System.Text;
using System.Threading;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Provies a generic buffer for enqueuing and dequeuing serial data iinclduing working with lines
    /// </summary>
    public class LineRingBuffer : RingBuffer, ILineRingBuffer
    {
        /// <summary>
        /// Separate from the base lock; it keeps the byte data and the line-scan state updated
        /// together.
        /// </summary>
        private readonly object syncLock = new object();
        private byte[] newLinePattern;
        /// <summary>
        /// Changed with Interlocked so NumberOfLines can be read without taking the lock.
        /// </summary>
        private long numberOfLines;
        /// <summary>
        /// Position reached so far in newLinePattern, kept between calls so a pattern split across
        /// two Enqueue calls is still counted. The Out index does the same for removed data.
        /// </summary>
        private int linePatternIndexIn;
        private int linePatternIndexOut;
        private byte[] lineBuffer;

        /// <summary>
        /// Creates a new LineRingBuffer
        /// </summary>
        /// <param name="size">byte size of the buffer</param>
        /// <param name="newLinePattern">a two byte array of newline chars, i.e. {13,10} for Windows or {10} for Unix </param>
        /// <param name="encoding">The encoding to use when reading lines.</param>
        public LineRingBuffer(int size, byte[] newLinePattern, Encoding encoding):
            base(size)
        {
            if (newLinePattern == null)
            {
                throw new ArgumentNullException("newLinePattern");
            }

            if (newLinePattern.Length < 1)
            {
                throw new ArgumentException("newLinePattern must be at least one byte");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            this.newLinePattern = newLinePattern;
            this.Encoding = encoding;
        }

        /// <summary>
        /// Indicates if any lines have been added.
        /// </summary>
        public bool LinesAdded { get; set; }

        /// <summary>
        /// The number of lines present in the buffer
        /// </summary>
        public int NumberOfLines
        {
            get { return (int)Interlocked.Read(ref this.numberOfLines); }
        }

        /// <summary>
        /// The encoding used when working with lines
        /// </summary>
        public Encoding Encoding { get; private set; }

        /// <summary>
        /// Creates a receiver buffer with a newline pattern of {13,10} and UTF8 encoding
        /// </summary>
        public static ILineRingBuffer LineRingBufferResponse(int size)
        {
            // Lines end in carriage return and line feed and are decoded as UTF-8.
            return new LineRingBuffer(size, new byte[] { 13, 10 }, Encoding.UTF8);
        }

        /// <summary>
        /// Synchronises dequeue to respect lines and count newlines as data is removed.
        /// </summary>
        /// <param name="destination">Destination buffer for data removed from queue</param>
        /// <param name="offset">Offset within the buffer for data to be placed</param>
        /// <param name="count">Requested number of bytes of data to be removed from the queue</param>
        /// <returns>Reeturns the number of bytes removed from the queue</returns>
        public override int Dequeue(byte[] destination, int offset, int count)
        {
            lock (this.syncLock)
            {
                // The line count drops only for patterns in the bytes actually removed, which may
                // be fewer than count.
                var used = base.Dequeue(destination, offset, count);
                this.MaintainLineCount(destination, offset, used);
                return used;
            }
        }

        /// <summary>
        /// Synchronises enqueue to respect lines and check for newLinePattern within data being added to the
        /// queue. Pattern can cross multiple Enqueue operations.
        /// </summary>
        /// <param name="source">Source data to be copied into the queue</param>
        /// <param name="offset">Offset within source to find data</param>
        /// <param name="count">Requested number of bytes to be copied from the source to the queue</param>
        /// <returns>Number of bytes actaully enqueued</returns>
        public override int Enqueue(byte[] source, int offset, int count)
        {
            int enqueued;
            lock (this.syncLock)
            {
                enqueued = base.Enqueue(source, offset, count);
                // Only the bytes accepted are scanned; bytes that did not fit are neither stored
                // nor counted.
                for (var i = 0; i < enqueued; i++)
                {
                    if (newLinePattern[this.linePatternIndexIn] == source[offset + i])
                    {
                        this.linePatternIndexIn++;
                        if (linePatternIndexIn >= newLinePattern.Length)
                        {
                            Interlocked.Increment(ref this.numberOfLines);
                            this.linePatternIndexIn = 0;
                            // Stays true until a consumer resets it; nothing in this class clears
                            // it.
                            LinesAdded = true;
                        }
                    }
                    else
                    {
                        this.linePatternIndexIn = newLinePattern[0] == source[offset + i] ? 1 : 0;
                    }
                }
            }
            return enqueued;
        }

        /// <summary>
        /// Executes a string read up to and The NewLinePattern - which will be removed.
        /// </summary>
        /// <returns>A string upto but not including NewlinePattern</returns>
        public string ReadLine()
        {
            string value = null;
            int linePatternIndex = 0;

            // Returns null when no complete line is counted, so a partial line stays buffered.
            if (this.NumberOfLines > 0)
            {
                for (var i = 0; i < this.Used; i++)
                {
                    if (newLinePattern[linePatternIndex] == this.Peek(i))
                    {
                        linePatternIndex++;

                        if (linePatternIndex < newLinePattern.Length)
                        {
                            continue;
                        }

                        // Example: with pattern {13,10} and "OK\r\n" buffered, the match ends at i
                        // = 3, so 4 bytes are removed and "OK" is returned.
                        var lineByteCount = i + 1;
                        if ((this.lineBuffer == null) || (this.lineBuffer.Length < lineByteCount))
                        {
                            // The scratch buffer is reused across calls and only grows, starting
                            // at 128 bytes.
                            this.lineBuffer = new byte[Math.Max(128, lineByteCount)];
                        }

                        // Goes through Dequeue so the line count and the outgoing pattern index
                        // move with the removed bytes.
                        this.Dequeue(this.lineBuffer, 0, lineByteCount);
                        if (lineByteCount >= this.newLinePattern.Length)
                        {
                            value = this.Encoding.GetString(this.lineBuffer, 0, lineByteCount - this.newLinePattern.Length);
                        }
                        else
                        {
                            // empty line
                            value = string.Empty;
                        }
                        break;
                    }

                    if (linePatternIndex > 0)
                    {
                        linePatternIndex = newLinePattern[0] == this.Peek(i) ? 1 : 0; // newlinePattern not match, so re-start
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Returns how many complete patterns were found in the removed bytes.
        /// </summary>
        private int MaintainLineCount(byte[] buffer, int offset, int count)
        {
            var lineCount = 0;
            for (var i = 0; i < count; i++)
            {
                if (newLinePattern[this.linePatternIndexOut] == buffer[offset + i])
                {
                    this.linePatternIndexOut++;
                    if (this.linePatternIndexOut >= newLinePattern.Length)
                    {
                        Interlocked.Decrement(ref this.numberOfLines);
                        lineCount++;
                        this.linePatternIndexOut = 0;
                    }
                }
                else
                {
                    this.linePatternIndexOut = newLinePattern[0] == buffer[offset + i] ? 1 : 0;
                }
            }
            return lineCount;
        }
    }
}
