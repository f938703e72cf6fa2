using Com.Ftdi.J2xx;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Platforms;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    /// <summary>
    /// Binary Serial Transport
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// This has been split into a receive process and send process.
    /// since the blue tooth subsystem sometimes delays for no apparent reason.
    ///
    /// in order to maximise the transfer it maintains a buffer of read requests in an attempt to ensure
    /// that some transfer is always available.
    /// </para>
    /// </remarks>
    ///
    public class BinarySerialTransportAndroidUsb : IAsciiSerialTransport
    {
        /// <summary>
        /// Each buffer holds at most one USB transfer, and MaintainBuffer never reads more than
        /// USBMaxXfer bytes into one, which must not exceed the 512-byte array in SizedBuffer.
        /// </summary>
        private const int NumberOfInFlightPackets = 12;
        private const int USBMaxXfer = 512;
        private const int OneKiloByte = 1024;

        bool disposed;
        private FT_Device ftdiUsbDevice = null;
        private ILineRingBuffer receivedBytes;
        private ManualResetEvent disposedSignal;
        private ConcurrentQueue<byte[]> sendQueue;
        private bool dtrState;
        private bool rtsState;
        private int debugMaxUsedCount;

        /// <summary>
        /// A reusable read buffer: data holds the bytes from one device read and length says how
        /// many of them are valid, with zero meaning the buffer is free.
        /// </summary>
        private class SizedBuffer
        {
            public int length = 0;
            public byte[] data = new byte[512];
        }
        /// <summary>
        /// Buffers move from emptyBuffers to usedBuffers when MaintainBuffer fills them, and back
        /// when ReadAvailable has copied them out, so the two threads share buffers without
        /// locking.
        /// </summary>
        private ConcurrentQueue<SizedBuffer> usedBuffers = new ConcurrentQueue<SizedBuffer>();
        private ConcurrentQueue<SizedBuffer> emptyBuffers = new ConcurrentQueue<SizedBuffer>();

        /// <summary>
        /// Initializes a new instance of the BinarySerialTransportAndroidUsb class
        /// </summary>
        public BinarySerialTransportAndroidUsb(FT_Device ftdiUsbDevice)
        {

            if (ftdiUsbDevice == null)
            {
                throw new ArgumentNullException("ftdiUsbDevice", "Unable to connect to USB device");
            }

            this.ftdiUsbDevice = ftdiUsbDevice;
            // The device must already be open; this class only configures it and closes it on
            // dispose.
            if (!this.ftdiUsbDevice.IsOpen)
            {
                throw new ArgumentException("Unable to connect to USB device", "ftdiUsbDevice");
            }

            // Set the latency timer
            ftdiUsbDevice.SetLatencyTimer(2);

            // Reset the bit mode
            ftdiUsbDevice.SetBitMode(0, 0);

            // /* set the baud rate */
            ftdiUsbDevice.SetBaudRate(115200);

            // /* set the data characteristic */
            ftdiUsbDevice.SetDataCharacteristics(8, 0, 0);

            // /* set up RTS/CTS flow control */
            ftdiUsbDevice.SetFlowControl((short)0x0100, 0x0b, 0x0d);
            // The tracked states start true to match the SetDtr and SetRts calls just below.
            dtrState = true;
            rtsState = true;
            ftdiUsbDevice.SetDtr();
            ftdiUsbDevice.SetRts();

            sendQueue = new ConcurrentQueue<byte[]>();
            // Incoming bytes are split into lines here, and its Encoding is also used by WriteLine
            // to encode outgoing text.
            receivedBytes = LineRingBuffer.LineRingBufferResponse(OneKiloByte); // response buffer size
            disposedSignal = new ManualResetEvent(false);

            debugMaxUsedCount = 0;

            // Two long-running loops: ReceiveLoop drains filled buffers and also sends queued
            // writes, while MaintainBuffer is the only code that reads from the device.
            Task.Factory.StartNew(async () => { await ReceiveLoop(); }, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(async () => { await MaintainBuffer(); }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        ///  Dispose of resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Event for when the connection to the transport mechanism is lost
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Event for when data is received
        /// </summary>
        public event EventHandler Received;

        #region IAsciiTransport Members
        /// <summary>
        /// Write a buffer into the transport mechanism (this method calls through to the Stream.Write() implementation)
        /// </summary>
        /// <param name="buffer">Buffer of binary data</param>
        /// <param name="offset">Offset in buffer to start reading from</param>
        /// <param name="count">Number of bytes from buffer to send</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            CheckDisposed();

            byte[] byteToEnqueue;

            // A whole array is queued without copying, so the caller must not change it after
            // Write returns.
            if ((offset == 0) && buffer.Length == count)
            {
                byteToEnqueue = buffer;
            }
            else
            {
                // Copy the requested range into its own array
                byteToEnqueue = new byte[count];
                Buffer.BlockCopy(buffer, offset, byteToEnqueue, 0, count);
            }

            // Nothing is written here; ReceiveLoop sends the queued data during its next pass
            // through ReadAvailable.
            sendQueue.Enqueue(byteToEnqueue);
        }

        /// <summary>
        /// Indicate if a line is available
        /// </summary>
        public bool IsLineAvailable
        {
            get
            {
                return receivedBytes.NumberOfLines > 0;
            }
        }

        /// <summary>
        /// Write a ascii line to the transport (this method calls through to the Stream to encode the line first)
        /// </summary>
        /// <param name="value">line to write</param>
        public void WriteLine(string value)
        {
            value = Platforms.Transport.TerminateLine(value);
            byte[] bytes = receivedBytes.Encoding.GetBytes(value);
            Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Read an ascii line from the transport (this method calls through to the Stream the decode the line after it has read it)
        /// </summary>
        /// <returns>line</returns>
        public string ReadLine()
        {
            return receivedBytes.ReadLine();
        }

        #endregion

        /// <summary>
        /// Raise <see cref="ConnectionLost"/> event
        /// </summary>
        /// <param name="ce">connection exception</param>
        protected virtual void OnConnectionLost(ConnectionException ce)
        {
            if (disposed == false)
            {
                var handler = ConnectionLost;
                if (null != handler)
                {
                    handler(this, new ConnectionLostEventArgs(ce));
                }
            }
        }

        /// <summary>
        /// Implementation of dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (false == disposed)
            {
                if (disposing)
                {
                    // Clean up managed objects

                    try
                    {
                        // Signalling first wakes ReceiveLoop from its 100 ms wait so it can see
                        // the disposed flag and stop.
                        disposedSignal.Set();

                        // Clean up unmanaged objects
                        if (ftdiUsbDevice != null)
                        {
                            if (ftdiUsbDevice.IsOpen)
                            {
                                ftdiUsbDevice.Close();
                            }
                        }
                    }
                    finally
                    {
                        ftdiUsbDevice = null;
                    }
                    disposedSignal.Dispose();
                }
                disposed = true;
            }
        }


        /// <summary>
        /// Raise <see cref="Received"/> event
        /// </summary>
        protected virtual void OnReceived()
        {
            var handler = Received;
            if (null != handler)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raise an Object Disposed Exception if disposed
        /// </summary>
        private void CheckDisposed()
        {
            if (disposed == true)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Continuously read from the transport, raising the received event
        /// </summary>
        /// <remarks>
        /// This process is the only one that should be reading from USB device
        /// </remarks>
        private async Task ReceiveLoop()
        {
            try
            {
                while (!disposed)
                {
                    // The flag is cleared before each read so that Received is raised only when
                    // this pass has completed at least one line.
                    receivedBytes.LinesAdded = false;
                    int bytesAdded = await ReadAvailable();

                    if (receivedBytes.LinesAdded)
                    {
                        OnReceived();
                    }

                    if(bytesAdded == 0)
                    {
                        // With no data the loop waits up to 100 ms, and it returns early when
                        // Dispose sets the signal.
                        disposedSignal.WaitOne(100);
                    }
                }
            }
            catch (Exception ex)
            {
                // This HResult is reported as a lost connection even during dispose, unlike other
                // errors, which are ignored once disposed.
                if (ex.HResult == unchecked((int)0x800703E3))
                {
                    // Operation aborted while reading
                    OnConnectionLost(new ConnectionException("Error receiving", ex));
                }
                else if (disposed == false)
                {
                    OnConnectionLost(new ConnectionException("Error receiving", ex));
                }
            }
        }

        /// <summary>
        /// Copies every filled buffer into the line buffer and sends pending writes between copies,
        /// returning the number of bytes added; returns 0 when nothing was waiting.
        /// </summary>
        private async Task<int> ReadAvailable()
        {
            int bytesAdded = 0;
            do
            {
                SizedBuffer sizedBuffer;

                // Check for data
                if (usedBuffers.TryDequeue(out sizedBuffer))
                {
                    // Makes room for the whole buffer before enqueuing it, so one packet is never
                    // split.
                    receivedBytes.EnsureSpace(sizedBuffer.length);
                    bytesAdded += receivedBytes.Enqueue(sizedBuffer.data, 0, sizedBuffer.length);
                    sizedBuffer.length = 0;
                    emptyBuffers.Enqueue(sizedBuffer);

                    // With the 1024-byte line buffer this stops once more than about 716 bytes are
                    // held, leaving the rest of the filled buffers for the next pass.
                    if (receivedBytes.Used > (receivedBytes.Size * 0.7))
                    {
                        // no point in calling again just now just let our consumer read back some to get the count down
                        break;
                    }

                    continue;
                }


                // Send something if any is available
                byte[] dataToWrite;

                // Writes happen only on this thread, so they are interleaved with receiving and
                // never run on the caller's thread.
                while (sendQueue.Count > 0)
                {
                    if (sendQueue.TryDequeue(out dataToWrite))
                    {
                        ftdiUsbDevice.Write(dataToWrite);
                    }
                }

                // Waits 100 ms after each send pass, then loops again only if more filled buffers
                // arrived during the wait.
                await Task.Delay(100);

            } while (usedBuffers.Count > 0);

            return bytesAdded;
        }

        /// <summary>
        /// Establish a read buffer and manage its count
        /// </summary>
        /// Maintains a set of read request that receive the next data buffer whilst the main thread is
        /// pulling it back out into line entries for a higher level to consume.
        ///
        /// This is used since there was some unexpected delays within the bluetooth system that on the
        /// earlier Android implementation caused delays.
        ///
        /// <returns></returns>
        private async Task MaintainBuffer()
        {
            // Have as known set of buffers
            try
            {
                // Starts with twelve free buffers, and more are added only when all are waiting to
                // be drained.
                for (int i = 0; i < NumberOfInFlightPackets; i++)
                {
                    emptyBuffers.Enqueue(new SizedBuffer());
                }

                Stopwatch timer = new Stopwatch();

                while (!disposed)
                {
                    SizedBuffer sizedBuffer;
                    if (emptyBuffers.TryPeek(out sizedBuffer))
                    {
                        // Asks only for bytes the device already holds, capped at one 512-byte
                        // transfer, so the read returns what is there rather than waiting for a
                        // full buffer.
                        int queueStatus = Math.Min(ftdiUsbDevice.QueueStatus, USBMaxXfer);

                        timer.Restart();
                        sizedBuffer.length = ftdiUsbDevice.Read(sizedBuffer.data, queueStatus);

                        // The buffer is peeked first and dequeued only once it holds data, so an
                        // empty read leaves it at the head of the queue for reuse.
                        if (sizedBuffer.length > 0)
                        {
                            // These will get recycled by ReadAvailable()
                            emptyBuffers.TryDequeue(out sizedBuffer);
                            usedBuffers.Enqueue(sizedBuffer);
                        }
                        else
                        {
                            // Buffers added while ReceiveLoop fell behind are released one per
                            // idle read until the total is back to twelve.
                            if ((usedBuffers.Count + emptyBuffers.Count) > NumberOfInFlightPackets)
                            {
                                // Free up one of the empty buffers (since there are too many allocated)
                                emptyBuffers.TryDequeue(out sizedBuffer);
                            }

                            // Polls about every 63 ms while the device has nothing to deliver.
                            await Task.Delay(63);
                        }
                    }
                    else
                    {
                        // Gets ahead if delays
                        emptyBuffers.Enqueue(new SizedBuffer());
                        if (usedBuffers.Count > debugMaxUsedCount)
                        {
                            debugMaxUsedCount = usedBuffers.Count;
                        }
                    }
                }
            }
            catch(Exception ce)
            {
                // A failure in the read loop is reported as a lost connection, since nothing more
                // can be received.
                if (disposed == false)
                {
                    OnConnectionLost(new ConnectionException("maintain buffer died", ce));
                }
            }
        }

    }
}
