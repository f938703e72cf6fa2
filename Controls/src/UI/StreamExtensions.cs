/*
 * Reads a stream into a byte array by copying it into an in-memory buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UI
{
    public static class StreamExtensions
    {
        // Stream to byte[]
        public static byte[] ReadAllBytes(this Stream source)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Copies from the stream's current position to its end, so bytes already read are
                // not included.
                source.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
