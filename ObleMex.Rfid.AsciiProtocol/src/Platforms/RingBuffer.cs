using System;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Implents a wrap-around queue with fixed sitze
    /// </summary>
    public class RingBuffer : IRingBuffer
    {
        private readonly object syncLock = new object();
        private byte[] buffer;
        /// <summary>
        /// head is where the next byte is written and tail where the next is read; they are equal
        /// both when empty and when full, so Used tells the two apart.
        /// </summary>
        private int head;
        private int tail;

        /// <summary>
        /// Creates an instance of RingBuffer
        /// </summary>
        /// <param name="size">Size in bytes of the ring buffer</param>
        public RingBuffer(int size)
        {
            this.buffer = new byte[size];
        }

        /// <summary>
        /// Indicates the available space remaining for any further Enqueue operations.
        /// </summary>
        public int Free
        {
            get { return Size - Used; }

        }

        /// <summary>
        /// The size in bytesof the ring buffer
        /// </summary>
        public int Size
        {
            get { return this.buffer.Length; }
        }

        /// <summary>
        /// The number of bytes enqueued aand available for Dequeue
        /// </summary>
        public int Used { get; protected set; }

        /// <summary>
        /// Read out the requested number of bytes from the dueue and return them in the
        /// provided destination buffer
        /// </summary>
        /// <param name="destination">Destination buffer for data removed from queue</param>
        /// <param name="offset">Offset within the buffer for data to be placed</param>
        /// <param name="count">Requested number of bytes of data to be removed from the queue</param>
        /// <returns>Reeturns the number of bytes removed from the queue</returns>
        public virtual int Dequeue(byte[] destination, int offset, int count)
        {
            return this.InternalDequeue(destination, offset, count);
        }

        private int InternalDequeue(byte[] destination, int offset, int count)
        {
            lock (this.syncLock)
            {
                // Requests larger than the stored data are clipped; the return value is the number
                // actually copied, 0 when empty.
                if (count > this.Used)
                {
                    count = this.Used;
                }

                if (count > 0)
                {
                    // Data that runs past the end of the array is copied in two parts. Example:
                    // size 8, tail 6, count 4 copies bytes 6-7, then 0-1, and tail becomes 2.
                    if (tail + count > this.buffer.Length)
                    {
                        var copyTailAmount = this.buffer.Length - this.tail;
                        Buffer.BlockCopy(src: this.buffer, srcOffset: this.tail, dst: destination,
                            dstOffset: offset, count: copyTailAmount);
                        Buffer.BlockCopy(src: this.buffer, srcOffset: 0, dst: destination,
                            dstOffset: offset + copyTailAmount, count: count - copyTailAmount);
                        this.tail = (this.tail + count) % this.buffer.Length;
                    }
                    else
                    {
                        Buffer.BlockCopy(src: this.buffer, srcOffset: this.tail, dst: destination,
                            dstOffset: offset, count: count);
                        // tail may equal the array length here; the next call then takes the wrap
                        // branch, copies zero bytes from the end, and the modulo brings it back in
                        // range.
                        this.tail += count;
                    }
                    this.Used -= count;
                }
            }
            return count;
        }

        /// <summary>
        /// Ensures at least the requested free space in the buffer, expanding if necessary
        /// </summary>
        /// <param name="count">
        /// Size required for some additional data, will increase buffer size if
        /// Free size is less than requested size.
        /// </param>
        public virtual void EnsureSpace(int count)
        {
            lock (this.syncLock)
            {
                // Grows to at least double. Example: Size 64, Used 50, count 30 gives Free 14, so
                // the new size is max(128, 80) = 128.
                if (count > this.Free)
                {
                    // expand buffer
                    var tempBuffer = new byte[Math.Max(this.Size * 2, this.Used + count)];
                    var saveUsed = this.Used;
                    // Uses the private dequeue so a derived Dequeue, such as the line-counting
                    // one, does not treat bytes being moved as removed.
                    InternalDequeue(tempBuffer, 0, saveUsed);
                    this.buffer = tempBuffer;
                    // Data now starts at index 0, so reading begins at 0 and writing continues
                    // right after the saved bytes.
                    this.head = this.Used = saveUsed;
                    this.tail = 0;
                }
            }
        }

        /// <summary>
        /// Copies the requested number of bytes to the Ring Buffer from the source,
        /// data is removed in the same order is was added.
        /// </summary>
        /// <param name="source">Source data to be copied into the queue</param>
        /// <param name="offset">Offset within source to find data</param>
        /// <param name="count">Requested number of bytes to be copied from the source to the queue</param>
        /// <returns>Number of bytes actually enqueued</returns>
        public virtual int Enqueue(byte[] source, int offset, int count)
        {
            lock (this.syncLock)
            {
                // No growth here: data beyond Free is dropped and the caller sees a smaller return
                // value. Call EnsureSpace first to keep all of it.
                if (count > this.Free)
                {
                    count = this.Free;
                }

                if (count > 0)
                {
                    if (head + count > this.buffer.Length)
                    {
                        var copyToEndTailAmount = this.buffer.Length - this.head;
                        Buffer.BlockCopy(src: source, srcOffset: offset, dst: this.buffer, dstOffset: this.head,
                            count: copyToEndTailAmount);
                        Buffer.BlockCopy(src: source, srcOffset: offset + copyToEndTailAmount, dst: this.buffer, dstOffset: 0,
                            count: count - copyToEndTailAmount);
                        this.head = (this.head + count) % this.buffer.Length;
                    }
                    else
                    {
                        Buffer.BlockCopy(src: source, srcOffset: offset, dst: buffer, dstOffset: this.head,
                            count: count);
                        this.head += count;
                    }
                    this.Used += count;
                }
                return count;
            }
        }

        /// <summary>
        /// Peeks the byte id the buffer at the specified offset without
        /// dequeueing ooperations.
        /// </summary>
        /// <param name="offset">The offset of the bte to read</param>
        /// <returns>the byte read.</returns>
        public int Peek(int offset)
        {
            // Returns -1 for an offset outside the stored data rather than throwing; offset 0 is
            // the oldest byte.
            int value = -1;
            if ((offset >= 0) && (offset < this.Used))
            {
                value = this.buffer[(this.tail + offset) % this.buffer.Length];
            }
            return value;
        }
    }
}
