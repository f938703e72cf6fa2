namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Provides a wrap around buffer of data for asynchronous serial operations.
    /// </summary>
    public interface IRingBuffer
    {
        /// <summary>
        /// The total size in bytes of the ring buffer
        /// </summary>
        int Size { get; }

        /// <summary>
        /// The number of bytes still in the buffer
        /// </summary>
        int Used { get; }

        /// <summary>
        /// Copies the requested number of bytes to the Ring Buffer from the source,
        /// data is removed in the same order is was added.
        /// </summary>
        /// <param name="source">Source data to be copied into the queue</param>
        /// <param name="offset">Offset within source to find data</param>
        /// <param name="count">Requested number of bytes to be copied from the source to the queue</param>
        /// <returns>Number of bytes actually enqueued</returns>
        int Enqueue(byte[] source, int offset, int count);

        /// <summary>
        /// Ensures at least the requested free space in the buffer, expanding if necessary
        /// </summary>
        /// <param name="count">
        /// Size required for some additional data, will increase buffer size if
        /// Free size is less than requested size.
        /// </param>
        void EnsureSpace(int count);
    }
}
