using Android.Bluetooth;
using Java.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Platforms;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    /// <summary>
    /// Ascii Serial Transport
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// This has been split into a receive process and send process.
    /// since the blue tooth subsystem sometimes delays for no apparent reason.
    /// </para>
    /// </remarks>
    ///
    public class BluetoothAsciiSerialTransport : IAsciiSerialTransport
    {
        bool disposed;
        private BluetoothSocket connection;
        private StreamWriter dataWriter;
        private Queue<string> receivedLines;
        private ManualResetEvent disposedSignal;
        private AutoResetEvent sendSignal;
        private ConcurrentQueue<string> sendQueue;
        private Stopwatch lastResponseMonitor;
        /// <summary>
        /// Lines are sent on each wake-up, and an empty keep-alive line is sent when this many
        /// milliseconds pass with nothing to send.
        /// </summary>
        private static int sniffModeKickIntervalMs = 4500;

        /// <summary>
        /// Both connection identifiers hold the same serial-port service value; only the insecure
        /// one is used, in ConnectAsync.
        /// </summary>
        static UUID secureConnectionUUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        static UUID insecureConnectionUUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Initializes a new instance of the BluetoothAsciiSerialTransport class
        /// </summary>
        /// <param name="connection">Bluetooth Socket Connection</param>
        public BluetoothAsciiSerialTransport(BluetoothSocket connection)
        {
            this.sendQueue = new ConcurrentQueue<string>();
            this.receivedLines = new Queue<string>();
            this.connection = connection;

            // StreamWriter used since this allows explicit encoding
            this.dataWriter = new StreamWriter(this.connection.OutputStream, Encoding.ASCII);
            this.disposedSignal = new ManualResetEvent(false);
            this.sendSignal = new AutoResetEvent(false);

            this.lastResponseMonitor = new Stopwatch();
            this.lastResponseMonitor.Start();

            Task.Factory.StartNew(async () => { await ReceiveLoop(); }, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(async () => { await SendLoop(); }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Create a instance of the BluetoothAsciiSerialTransport connected to the specified device
        /// </summary>
        /// <param name="device">device to connect to</param>
        /// <returns>Serial Transport</returns>
        public static async Task<BluetoothAsciiSerialTransport> ConnectAsync(BluetoothDevice device)
        {
            BluetoothSocket socket = null;
            try
            {
                // Uses an insecure RFCOMM socket, so the reader only needs to be paired; if the
                // connect fails the socket is disposed and the exception is rethrown.
                socket = device.CreateInsecureRfcommSocketToServiceRecord(insecureConnectionUUID);
                await socket.ConnectAsync();

                return new BluetoothAsciiSerialTransport(socket);
            }
            catch (Exception)
            {
                if (socket != null)
                {
                    socket.Dispose();
                    socket = null;
                }

                throw;
            }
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
        /// Indicate if a line is available
        /// </summary>
        public bool IsLineAvailable
        {
            get
            {
                // receivedLines is a plain Queue filled by ReceiveLoop on another thread, so
                // every access to it is made under a lock on the queue.
                lock (receivedLines)
                {
                    return receivedLines.Count > 0;
                }
            }
        }

        /// <summary>
        /// Write a ascii line to the transport (this method calls through to the Stream to encode the line first)
        /// </summary>
        /// <param name="value">line to write</param>
        public void WriteLine(string value)
        {
            value = Platforms.Transport.TerminateLine(value);

            // The line is terminated before the disposed check, but nothing is queued once
            // disposed.
            CheckDisposed();

            this.sendQueue.Enqueue(value);
            // Wakes SendLoop at once instead of leaving it to the end of its 4.5 s wait.
            this.sendSignal.Set();
        }

        /// <summary>
        /// Read an ascii line from the transport (this method calls through to the Stream the decode the line after it has read it)
        /// </summary>
        /// <returns>line</returns>
        public string ReadLine()
        {
            // Unlike the USB transport, reading with no line available throws.
            lock (receivedLines)
            {
                if (false == IsLineAvailable)
                {
                    throw new InvalidOperationException("no lines to read");
                }
                return receivedLines.Dequeue();
            }
        }
        #endregion


        /// <summary>
        ///  Dispose of resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raise <see cref="ConnectionLost"/> event
        /// </summary>
        /// <param name="ce">connection exception</param>
        protected virtual void OnConnectionLost(ConnectionException ce)
        {
            if (disposed == false)
            {
                EventHandler<ConnectionLostEventArgs> handler = ConnectionLost;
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
                disposed = true;
                if (disposing)
                {
                    // Clean up managed objects
                    disposedSignal.Set();

                    // Clean up unmanaged objects
                    dataWriter.Dispose();
                    // Disposed signal is set before the writer and socket are closed so the loops
                    // stop waiting; once disposed they report no errors.
                    disposedSignal.Dispose();

                    try
                    {
                        connection.Close();
                    }
                    finally
                    {
                        connection.Dispose();
                    }
                }
            }
        }


        /// <summary>
        /// Raise <see cref="Received"/> event
        /// </summary>
        protected virtual void OnReceived()
        {
            EventHandler handler = Received;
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
        private async Task ReceiveLoop()
        {
            try
            {
                StreamReader dataReader = new StreamReader(this.connection.InputStream, Encoding.UTF8);
                while (disposed == false)
                {
                    // A null line means the stream had nothing to return, so the loop waits up to
                    // 100 ms before trying again.
                    string line = await dataReader.ReadLineAsync();
                    if (line != null)
                    {
                        lock (receivedLines)
                        {
                            receivedLines.Enqueue(line);
                        }
                        OnReceived();

                        // Restarted on every received line, which lets SendLoop tell whether the
                        // reader has replied recently.
                        lastResponseMonitor.Restart();
                    }
                    else
                    {
                        disposedSignal.WaitOne(100);
                    }
                }
            }
            catch (Exception ex)
            {
                if (disposed == false)
                {
                    OnConnectionLost(new ConnectionException("Receive error", ex));
                }
            }
        }

        private async Task SendLoop()
        {
            // Sending something periodically keeps the Bluetooth connection from going idle
            try
            {
                while (!disposed)
                {
                    // Returns true when WriteLine signalled, and false after 4500 ms with nothing
                    // to send.
                    if (this.sendSignal.WaitOne(sniffModeKickIntervalMs))
                    {
                        // Send all of the lines that are pending
                        string line = null;
                        // Drains every queued line before one flush, so lines queued close
                        // together go out as one write.
                        while (this.sendQueue.TryDequeue(out line))
                        {
                            await this.dataWriter.WriteAsync(line);
                        }

                        await this.dataWriter.FlushAsync();
                    }
                    else
                    {
                        // Nothing sent within the interval; while the reader has responded recently send an empty line
                        // to keep the connection active
                        if (lastResponseMonitor.ElapsedMilliseconds < sniffModeKickIntervalMs)
                        {
                            await dataWriter.WriteAsync(Platforms.Transport.TerminateLine(String.Empty));

                            await dataWriter.FlushAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (disposed == false)
                {
                    OnConnectionLost(new ConnectionException("Send error", ex));
                }
            }
        }

    }
}
