/*
 * Talks to the XML server over one TCP connection. Connect resolves the host, waits up to ten
 * seconds for an asynchronous connect and then reads the server's announce. Each exchange writes a
 * message and reads the reply on the calling thread. Plain messages end with "\r\n.\r\n", while
 * encrypted ones start with 'X' and a 9-byte size header and are encrypted and decrypted by the
 * parent XmlComm. ReadBuffer waits in half-second polls, so an aborting Close from another thread
 * can end a read promptly by setting socket_cancelled, shutting the socket and signalling the
 * waits.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using Locale = Lanlavo.Locale;

namespace XmlLib
{
	public class XmlSocket : IXmlComm, IDisposable
    {
        // TCP socket communication with XML Server.
        // Has a worker thread for read and writing to server, as well as callbacks for socket events

        public const int DEFAULT_PORT = 1211;

        private XmlComm Parent;
        private const int DEFAULT_TIMEOUT = 10000;      // normal time to wait to connect/read/write to the syscon
        private const int DEFAULT_START_TIMEOUT = 60000;// time to start the syscon before connecting
        private const int DEFAULT_BUFFERSIZE = 4096;

        private const char BLOCK_COMP_START = 'X';
        private const int BLOCK_HEADER_SIZE = 9;
        private const string BLOCK_TERMINATOR = "\r\n.\r\n";
        /// <summary>
        /// The UTF-8 bytes of BLOCK_TERMINATOR, built in the constructor and used both when sending
        /// and when detecting the end of a plain reply.
        /// </summary>
        private byte[] block_terminator;

        private Socket socket;
        private Thread IOThread = null;
        /// <summary>
        /// Set by an aborting Close. ReadBuffer's polling loop and the catch blocks check it to
        /// stop early and report "Cancelled by user".
        /// </summary>
        private bool socket_cancelled = false;
        private bool encryption = false;
        /// <summary>
        /// Signalled by EndConnect, whether the connect succeeded or failed, and by Close, so
        /// Connect never waits past the timeout.
        /// </summary>
        private ManualResetEvent PendingConnect = new ManualResetEvent(false);
        private ManualResetEvent PendingStart = new ManualResetEvent(false);

        public XmlSocket(XmlComm parent)
        {
            Parent = parent;
            block_terminator = Encoding.UTF8.GetBytes(BLOCK_TERMINATOR);
        }

        public void Dispose()
        {
            Close(true);
            if (socket != null)
            {
                socket.Dispose();
            }
            socket = null;
        }

        public bool IsOpen()
        {
            return (socket != null && !socket_cancelled && socket.Connected);
        }

        public void SetEncryption(bool enabled)
        {
            encryption = enabled;
        }

        public void Connect(string remote_host, ref XmlNode announce)
        {
            try
            {
                Close(true);
                // Reset so that an abort during an earlier connection does not cancel this one.
                socket_cancelled = false;

                // break out host name and port number (syntax: [host:port], or "IPv6:port"
                string hostname = remote_host;
                int port = DEFAULT_PORT;
                int sep = hostname.LastIndexOf(':');
                int bracket = hostname.LastIndexOf(']');
                // Examples: "host:1300" gives host and port 1300, and "[::1]:1300" gives "[::1]"
                // and 1300. In "[::1]" the last colon precedes the bracket, so the default port
                // 1211 is used. A non-numeric port leaves the whole string as the host name.
                if (sep != -1 && sep > bracket)
                {
                    try
                    {
                        port = Int32.Parse(hostname.Substring(sep + 1));
                        hostname = hostname.Substring(0, sep);
                    }
                    catch (Exception)
                    { }
                }

                bool useipv4 = false;
                bool useipv6 = false;

                // find the IP address for the host name
                IPAddress[] addresses = Dns.GetHostAddresses(hostname);

                IPAddress[] ipv4 = addresses.Where(n => n.AddressFamily == AddressFamily.InterNetwork).ToArray();
                IPAddress[] ipv6 = addresses.Where(n => n.AddressFamily == AddressFamily.InterNetworkV6).ToArray();

                // IPv4 is preferred whenever the host has an IPv4 address and the OS supports it.
                if (ipv4.Length > 0 && Socket.OSSupportsIPv4)
                {
                    useipv4 = true;
                }
                else if (ipv6.Length > 0 && Socket.OSSupportsIPv6)
                {
                    useipv6 = true;
                }

				if (useipv4)
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				}
                else if (useipv6)
                {
                    socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                }
                else
                {
					throw new Exception("Can't resolve hostname '" + hostname + "' using (" + (Socket.OSSupportsIPv4 ? "IPv4" : "") + "," + (Socket.OSSupportsIPv6 ? "IPv6" : "") + ")");
                }

                // Lingering is disabled, so Close returns at once without waiting for unsent data.
                socket.LingerState = new LingerOption(false, 0);

                PendingConnect.Reset();
                // The host name, not a resolved address, is handed to BeginConnect. Because
                // EndConnect signals the event on success and failure alike, the Connected check
                // below tells the two apart.
                socket.BeginConnect(hostname, port, new AsyncCallback(EndConnect), socket);
                
                // socket is set to null if it gets shutdown by xCancel
                if (!PendingConnect.WaitOne(DEFAULT_TIMEOUT, false))
                {
                    // On timeout the half-open socket is closed and dropped so that IsOpen reports
                    // false.
                    if (socket != null)
                    {
                        socket.Close();
                        socket = null;
                    }
                    throw new TimeoutException("Timeout waiting to connect");
                }

                if (socket_cancelled)
                {
                    throw new OperationCanceledException();
                }

                if (!socket.Connected)
                {
                    throw new Exception("Failed to connect");
                }

                // The server speaks first; its initial message is returned as the announce.
                announce = Read(DEFAULT_TIMEOUT);
            }
			catch (Exception ex)
			{
				// A cancelled operation is reported as "Cancelled by user" whatever exception the
				// closed socket raised.
				if (socket_cancelled)
				{
					ex = new Exception("Cancelled by user");
				}
				throw ex;
			}
        }

        public void EndConnect(IAsyncResult ar)
        {
            // from http://msdn.microsoft.com/en-us/library/bew39x2a.aspx

            try
            {
                if (socket != null)
                {
                    // Exceptions are ignored here; a failed connect shows up as socket.Connected
                    // being false in Connect.
                    socket.EndConnect(ar);
                }
            }
            catch (Exception)
            {
            }
            PendingConnect.Set();
        }
        
        public void Close(bool abort)
        {
            if (socket != null && IsOpen())
            {
                // cleanly shutdown the connection
                try
                {
                    // Only an aborting close marks the socket as cancelled; a plain close just
                    // shuts it down.
                    socket_cancelled = abort;

                    // Shutdown() causes pending reads & writes on the socket to abort, throwing exceptions
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
				catch (Exception)
				{ }

                socket = null;

                // Copied to a local first because ReadBuffer clears IOThread on its own thread.
                Thread io = IOThread;
                if (io != null)
                {
                    io.Interrupt();
                }

                // Releases anyone waiting on the events, so a Connect blocked on PendingConnect
                // returns immediately.
                PendingStart.Set();
                PendingConnect.Set();
            }
        }

        public XmlNode Read(int timeout)
        {
			bool large = false;

			if (!IsOpen()) throw new InvalidOperationException(Locale.Res.ErrSocketNotOpen);

			string input = null;
            int bufferused = 0;
            byte[] buffer = new byte[DEFAULT_BUFFERSIZE];

            try
            {
                bool compressed = false;
                bool done = false;

                while (!done)
                {
                    bufferused = ReadBuffer(buffer, bufferused, timeout);

					// Example: a header of 'X', 00 00 01 00 gives newlen 256, so the block is
					// complete once 265 bytes are buffered.
					if (bufferused >= 5 && buffer[0] == BLOCK_COMP_START)
					{
						// when compression enabled, first byte is 'X', followed by the compressed size of the block
						// (which is the total message size minus the 9 byte header)
                        // (4 bytes)(4 bytes) byte size of compressed data, byte size of original uncompressed data
                        // encrypted blocks are always compressed also
                        uint newlen = ((uint)buffer[1] << 24 | (uint)buffer[2] << 16 | (uint)buffer[3] << 8 | buffer[4]);

						// The comparison is done in long arithmetic, so with only 5 to 8 bytes
						// read the negative right-hand side never ends the block. Bytes beyond the
						// header plus newlen are dropped by trimming bufferused.
						if (newlen <= bufferused - BLOCK_HEADER_SIZE)
						{
							bufferused = (int)newlen + BLOCK_HEADER_SIZE;
							done = true;
							compressed = true;
						}
					}
					// in uncompressed mode, the message ends with a special terminator
					else if (bufferused >= block_terminator.Length)
					{
						// Only the last five bytes received so far are compared, so the terminator
						// must be the final data of a read.
						bool match = true;
						for (int i = 0; i < block_terminator.Length && match; i++)
						{
							if(block_terminator[i] != buffer[bufferused - block_terminator.Length + i])
							{
								match = false;
							}
						}

						if (match == true)
						{
							done = true;
							compressed = false;
						}
					}

					// The buffer grows only when a read has filled it without completing the
					// message.
					if (!done && bufferused == buffer.Length)
					{
						// examine the input header to alloc correct buffersize 
						large = true;
						// Example: 4096 grows to 65536. If the header announces a block of 100000
						// bytes, which exceeds 65536, the buffer becomes 100256 instead.
						int newsize = buffer.Length*16;
						if (bufferused >= 5 && buffer[0] == BLOCK_COMP_START)
						{
							int block_size = (buffer[1] << 24 | buffer[2] << 16 | buffer[3] << 8 | buffer[4]);
							if (newsize < block_size)
							{
								newsize = block_size + 256;
							}
						}
						Array.Resize(ref buffer, newsize);
					}
                }

				if (compressed == false)
                {
                    // Plain replies are logged and decoded without the trailing terminator.
                    Parent.WriteLog(buffer, bufferused - block_terminator.Length);
                    input = Encoding.UTF8.GetString(buffer, 0, bufferused - block_terminator.Length);
                    buffer = null;
				}
				else
				{
					// Compressed blocks always go through Decrypt, which throws unless
					// SetupEncryption has completed. They are logged only after decryption.
					input = Parent.Decrypt(buffer, 0, bufferused);
                    buffer = null;
                    Parent.WriteLog(input);
				}
			}
			catch (Exception ex)
			{
				if (socket_cancelled)
				{
					ex = new Exception("Cancelled by user");
				}
				throw ex;
			}

            XmlNode doc = new XmlNode(input);
            input = null;
            buffer = null;

            // After a large reply the grown buffer and its strings have been released, so a
            // collection is forced to reclaim them.
            if (large)
            {
                GC.Collect();
            }

            return doc;
        }

        public int ReadBuffer(byte[] buffer, int bufferused, int timeout)
        {
            // returns number of bytes read
            IOThread = Thread.CurrentThread;

            bool dataready = false;
            // Polls in 500 ms slices, so a timeout of 10000 allows at most 20 polls. Checking
            // socket_cancelled between slices lets an abort end the wait within about half a
            // second.
            for (int i = 0; i < timeout && !dataready && !socket_cancelled; i += 500)    // could use NegotiateStream.ReadAsyncTimeout if socket was authenticated
            {
                // Poll also reports the socket as readable when the peer has closed it; Receive
                // then returns 0.
                if (socket.Poll(500000, SelectMode.SelectRead) == true)
                {
                    dataready = true;
                }
            }

            IOThread = null;
            if (socket_cancelled)
            {
                throw new OperationCanceledException();
            }


            if (!dataready)
            {
                // After a read timeout the socket is closed and dropped, so the connection is
                // treated as closed from then on.
                socket.Close();
                socket = null;
                throw new TimeoutException(Locale.Res.ErrTimeoutReadingFromServer);
            }

            if (!IsOpen())
            {
                throw new SocketException((int)SocketError.NotConnected);
            }

            IOThread = Thread.CurrentThread;
            // Appends after the bytes already in the buffer, up to its current capacity.
            int bytesread = socket.Receive(buffer, bufferused, buffer.Length - bufferused, SocketFlags.None);
            IOThread = null;
            if (socket_cancelled)
            {
                throw new OperationCanceledException();
            }

            if (bytesread == 0)
            {
                // no more data, the socket has been closed. Indicate EOF.
                throw new SocketException((int)SocketError.NotConnected);
            }
            else
            {
                bufferused += bytesread;
            }

            // Returns the new total number of bytes buffered, not the count from this read.
            return bufferused;
        }


		public void Write(XmlNode node)
		{
			if (socket == null) throw new InvalidOperationException(Locale.Res.ErrSocketNotOpen);

			try
			{
				// The message is logged in plain form before any encryption.
				string xml = node.Xml(false);

				// writes request to the log file, for debugging
				Parent.WriteLog(xml);

				// send without any header/compression to the server
				if (encryption == false)
				{
					// If the socket is not open, nothing is sent and no error is raised.
					if (IsOpen())
					{
						byte[] buffer = Encoding.UTF8.GetBytes(xml);
						Send(buffer);
						// The terminator tells the server where a plain message ends.
						Send(block_terminator);
					}
				}
				else // encrypted and/or compression
                {
                    if (IsOpen()) // use "socket_cancelled" var internally to check if thread has woken up
                    {
                        // An encrypted block carries its size in its header, so no terminator
                        // follows it.
                        byte[] buffer = Parent.Encrypt(xml);
						Send(buffer);
                    }
				}
			}
			catch (Exception ex)
			{
				if (socket_cancelled)
				{
					ex = new Exception("Cancelled by user");
				}
				throw ex;
			}
		}

        public void Send(byte[] buffer)
        {
            socket.Send(buffer);
        }

        public XmlNode WriteAndRead(XmlNode msg, int timeout)
		{
            // Write and Read run back to back on the calling thread; the reply is the next message
            // the server sends.
            Write(msg);
            return Read(timeout);
		}

	}

}
