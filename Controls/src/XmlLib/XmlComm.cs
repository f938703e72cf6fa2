/*
 * Gives callers one request/reply interface over two transports, chosen by the host string in
 * Connect: HttpSocket for http(s) URLs and XmlSocket for raw TCP. WriteAndRead forwards each
 * message to the transport, turns ERROR replies into exceptions, shows WARNING text and can hold
 * off a Close until its reply arrives. SetupEncryption runs after Connect has stored the announce
 * and obtains a session key through RSA. From then on the transports call back into Encrypt and
 * Decrypt, which frame zlib-compressed, symmetrically encrypted data behind a 9-byte size header.
 * Both transports also feed WriteLog, which appends traffic to a size-capped log file with
 * passwords masked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Lanlavo.Locale;
using Locale = Lanlavo.Locale;

namespace XmlLib
{
	public class XmlComm : IDisposable
	{
		private const int DEFAULT_TIMEOUT = 10000;
		private const char BLOCK_COMP_START = 'X';
		private const int BLOCK_HEADER_SIZE = 9;

		/// <summary>
		/// Either an HttpSocket or an XmlSocket, picked by Connect. It is null before the first
		/// Connect and after Dispose, and WriteAndRead then returns null.
		/// </summary>
		private IXmlComm socket;
		/// <summary>
		/// ReadPending is raised during a WriteAndRead called with delay_cancel. A Close that
		/// arrives meanwhile only sets ClosePending, and the close is carried out once that call
		/// finishes.
		/// </summary>
		bool ReadPending = false;
		bool ClosePending = false;
		private XmlNode _Announce;
		/// <summary>
		/// Null until SetupEncryption completes; Encrypt and Decrypt throw while it is null.
		/// </summary>
		private SymmetricAlgorithm Encryption = null;
		/// <summary>
		/// Static, so all instances share one RSA key pair, which is only regenerated when a
		/// different key size is needed.
		/// </summary>
		private static RSACryptoServiceProvider KeyExchange = null;

        // Logging
		bool LogTimes = true;

		/// <summary>
		/// A 16 MiB cap; once the file reaches it, WriteLog marks the log full and stops logging.
		/// </summary>
		public const long LogLimit = 16 * 1024 * 1024;
        public const string LogFilename = "_Log.txt";
		public static string LogFilepath = Path.Combine(Global.Constants.HomePath, "" + XmlComm.LogFilename);

        FileStream LogFile;
		bool LogActive = false;
           
		byte[] CRLF = Encoding.ASCII.GetBytes("\r\n");
		/// <summary>
		/// The first six bytes of a login request, which WriteLog uses to recognise messages whose
		/// password must be masked.
		/// </summary>
		private static byte[] login_cmd = Encoding.UTF8.GetBytes("<LOGIN");
        
		public bool IsOpen { get { return socket == null ? false : socket.IsOpen(); } }
		public XmlNode Announce { get { return _Announce; } }

        long LogSize { get { return LogFile == null ? 0 : LogFile.Length; } }
        public string LogSizeText
        {
            get
            {
                // Kilobytes come from integer division: 5000 bytes reads "4 KB", 500 bytes reads
                // "500 B" and 0 reads "Empty".
                long sz = LogSize;

                if (sz >= LogLimit) return "Full";
                else if (sz <= 0) return "Empty";
                else if (sz < 1024) return sz.ToString() + " B";
                else return (sz / 1024).ToString() + " KB";
            }
        }

        /// <summary>
        /// Also true when no log file is open.
        /// </summary>
        public bool LogFull => LogFile == null || (LogSize >= LogLimit);

		public XmlComm(bool open_log = false)
        {
			LogActive = Common.Preferences.Bool("General", "CommLog", false);

            // The file opens when either open_log or the CommLog preference is set, but only the
            // preference enables writing. With open_log alone, GetLog and ClearLog can use the
            // file while WriteLog adds nothing.
            if (open_log || LogActive)
            {
                LogFile = new FileStream(LogFilepath, 
					FileMode.OpenOrCreate, 
					FileAccess.ReadWrite, 
					FileShare.ReadWrite);
            }

		}
        public void Dispose()
        {
            // Disconnect comes first so that a QUIT can still be sent over the socket before it is
            // disposed.
            Disconnect();
            if (socket != null)
            {
                socket.Dispose();
            }
            socket = null;

            if (LogFile != null)
            {
                LogFile.Dispose();
            }
            LogFile = null;
		}

        public void Connect(string remote_host,  ref XmlNode announce)
        {
            Disconnect();

            // The scheme test ignores case; any other string is treated as host[:port] for a raw
            // TCP connection.
            if (remote_host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                remote_host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                socket = new HttpSocket(this);
            }
            else
            {
                socket = new XmlSocket(this);
            }
            socket.Connect(remote_host, ref announce);
        }

        public void ConnectAndLoad(string remote_host, string module_name, bool encrypted = true)
        {
			try
			{
				// The announce is kept in _Announce because SetupEncryption reads the server's
				// encryption setting from it.
				Connect(remote_host, ref _Announce);

				if (module_name != null)
				{
					// Asks the server to load the named module, and any ERROR reply throws through
					// CheckError.
					XmlNode load = new XmlNode("LOAD");
					load.Set("dllname", module_name);
					WriteAndRead(load);
				}

				if (encrypted)
				{
					SetupEncryption();
				}
			}
			catch (Exception ex)
			{
				// Any failure, including one from LOAD or the key exchange, is rethrown with the
				// host name and the original exception as inner exception.
				throw new InvalidOperationException(Locale.Res.ErrFailedToConnectTo0.Fmt(remote_host), ex);
			}
		}

        public void SetupEncryption()
        {
            // Cleared first so that, if the exchange fails part way, Encrypt and Decrypt refuse to
            // work rather than use an earlier key.
            Encryption = null;

            SymmetricAlgorithm encryption = null;
            int bitsize = 1024;

			// Only "aes256", "high" and "low" select a cipher. Any other value leaves the
			// connection unencrypted, and the method returns without contacting the server.
			string enc = Announce.Str("encryption");
			if (enc.Equals("aes256"))
			{
				encryption = new AesCryptoServiceProvider();
			}
            else if (enc.Equals("high"))
            {
                encryption = new TripleDESCryptoServiceProvider();
            }
            else if (enc.Equals("low"))
            {
                encryption = new DESCryptoServiceProvider();
                bitsize = 512;
            }

            if (encryption != null)
            {
                // The RSA key is 1024 bits, or 512 bits for "low".
                if (KeyExchange == null || KeyExchange.KeySize != bitsize)
                {
                    KeyExchange = new RSACryptoServiceProvider(bitsize);
                }

                // The public key goes to the server as the hex text of its CSP blob, together with
                // the chosen cipher name and mode 1.
                string pubkey = XmlNode.BytesToHex(KeyExchange.ExportCspBlob(false));
                XmlNode enc_req = new XmlNode("ENCRYPT");
                enc_req.Text = pubkey;
                enc_req.Set("encryption", enc);
                enc_req.Set("encryptionmode", 1);

                // Sent while the transport still has encryption off, so this request and its reply
                // travel in plain form.
                XmlNode enc_reply = WriteAndRead(enc_req);
                string enc_key = enc_reply.Child("DATA", 0).Text;
                // The first 24 hex characters (12 bytes) of the DATA text are skipped, so text
                // this short holds no key.
                if (enc_key.Length <= 24)
                {
                    throw new InvalidOperationException("Invalid server session key");
                }
                byte[] session_key = XmlNode.HexToBytes(enc_key.Substring(24));
                // The remaining bytes are reversed and then decrypted with the RSA private key
                // using PKCS#1 v1.5 padding (fOAEP false).
                Array.Reverse(session_key);

                byte[] session_key_b = KeyExchange.Decrypt(session_key, false);

                encryption.Key = session_key_b;
                // The IV is a zero-filled array of the cipher's own IV length; only the key comes
                // from the server.
                encryption.IV = new byte[encryption.IV.Length];
                Encryption = encryption;

                // The transport switches to encrypted framing only after the key is in place.
                socket.SetEncryption(true);
            }
        }

        public void Disconnect()
        {
            // cleanly shutdown the connection
            if (IsOpen)
            {
                try
                {
                    // Errors while sending QUIT, whether from the server or the transport, are
                    // swallowed so that the local close still happens.
                    XmlNode quit = new XmlNode("QUIT");
                    quit = WriteAndRead(quit);
                }
                catch (Exception)
                {
                }
            }

            Close();
        }

        public void Close(bool abort = false)
        {
			if (socket != null && socket.IsOpen())
			{
				// While a delay_cancel request waits for its reply, the socket is left alone and
				// the close is deferred.
				if (ReadPending == false)
				{
					ClosePending = false;
					socket.Close(abort);             // shutdown and close socket
				}
				else
                {
                    ClosePending = true;
                }
            }
        }

        public XmlNode WriteAndRead(XmlNode msg, int timeout = 10000, bool check_errors = true, bool delay_cancel = false)
        {
            XmlNode reply = null;

            if (socket != null)
            {
                // socket internally picks timeouts, limits retries
                try
                {
                    if (delay_cancel)
                    {
                        // Marks this call as the one that a concurrent Close must wait for.
                        ReadPending = true;
                    }

                    reply = socket.WriteAndRead(msg, timeout);

                    if (check_errors)
                    {
                        // Skipped when check_errors is false, in which case ERROR and WARNING
                        // replies come back to the caller unchanged.
                        CheckError(reply);
                    }
                }
                finally
                {
                    // Runs even when the request or CheckError throws, so a deferred close is
                    // never left pending.
                    ReadPending = false;
                    if (ClosePending == true)
                    {
                        Close();
                    }
                }
            }

            return reply;
        }

        public void CheckError(XmlNode xml)
        {
            // An ERROR reply with text or error-level messages becomes an exception whose inner
            // exception carries the server's text. An ERROR reply with neither returns silently.
            if (xml.Name.Equals("ERROR"))
            {
                string msg = xml.Text;  // <error>text</error> only returns the text message, not parameters
                if (string.IsNullOrEmpty(msg))
                {
                    msg = xml.GetMessages();    // get the messages with the level = "error"
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    throw new System.Exception(Locale.Res.ErrorFromServer2, new Exception(msg));
                }
            }
            else if (xml.Name.Equals("WARNING"))
            {
                string msg = xml.Text;
                if (string.IsNullOrEmpty(msg))
                {
                    msg = xml.GetMessages();
                }
                if (!string.IsNullOrEmpty(msg))
                {
                    // Warnings are shown to the user, and the reply is still returned normally.
                    UI.MessageBox.Show(Locale.Res.WarningFromServer, msg);
                }
            }
        }

		public void WriteLog(byte[] data, int count=0)
        {
            if (LogFile != null && LogActive)
            {
				// A count of 0 means the whole array.
				if (count == 0)
				{
					count = data.Length;
				}

				// Always appends, even after GetLog has moved the file position.
				LogFile.Seek(0, SeekOrigin.End);

				if (LogTimes)
                {
                    // Each entry is wrapped in a LOG element stamped with the local time in
                    // general date format.
                    byte[] startlog = Encoding.UTF8.GetBytes("<LOG time=\"" + DateTime.Now.ToString("G") + "\">");
                    LogFile.Write(startlog, 0, startlog.Length);
                }

				// trim passwords
                if (count >= 6)
                {
                    // A message counts as a login when its first six bytes equal "<LOGIN"; the
                    // count check keeps this loop within the logged bytes.
                    bool is_login = true;
                    for (int i = 0; i < login_cmd.Length; i++)
                    {
                        if (data[i] != login_cmd[i])
                        {
                            is_login = false;
                        }
                    }
                    if (is_login)
                    {
						// The whole array is parsed, the password attribute is replaced with
						// asterisks and the message is re-serialized, so count is reset to the new
						// length.
						string str = Encoding.UTF8.GetString(data);
						XmlNode login = new XmlNode(str);
                        if (!string.IsNullOrEmpty(login.Str("password")))
                        {
                            login.Set("password", "********");
                            str = login.Xml();
                            data = Encoding.UTF8.GetBytes(str);
							count = data.Length;
						}
					}
				}

                LogFile.Write(data, 0, count);

				if (LogTimes)
                {
					byte[] endlog = Encoding.UTF8.GetBytes("</LOG>\r\n");
                    LogFile.Write(endlog, 0, endlog.Length);
				}
                else
                {
                    LogFile.Write(CRLF, 0, CRLF.Length);
                }

                // Once the cap is reached, a FULL marker is written, the CommLog preference is
                // switched off and saved, and LogActive is cleared so that later calls write
                // nothing. The file itself is not truncated.
                if (LogFull)
                {
					byte[] wraplog = Encoding.UTF8.GetBytes("<FULL/>\r\n");
                    LogFile.Write(wraplog, 0, wraplog.Length);
					Common.Preferences.Set("General", "CommLog", false);
                    Common.Preferences.Instance.Save(false);
                    LogActive = false;
                }
            }
        }

        public void WriteLog(string message)
        {
            WriteLog(Encoding.UTF8.GetBytes(message));
        }

        public byte[] GetLog()
        {
            byte[] buffer = null;
            if(LogFile != null)
            {
				// Returns the whole file, or null when no log file is open.
				buffer = new byte[LogFile.Length];
				LogFile.Seek(0, SeekOrigin.Begin);
				LogFile.Read(buffer, 0, buffer.Length);
            }
            return buffer;
        }

        public void ClearLog()
        {
            if(LogFile != null)
            {
                LogFile.Seek(0, SeekOrigin.Begin);
                // Truncates the file to zero length.
                LogFile.SetLength(0);
            }
        }

        #region Encryption

        public string Decrypt(byte[] input, int offset, int length)
        {
            if (Encryption == null) throw new InvalidOperationException("Encryption not enabled");

            // remove the block header (compression flag, old size, new size)
            offset += 9;
            length -= 9;

			byte[] inflated = null;

			using (var ms = new MemoryStream())
			using (var cs = new CryptoStream(ms, Encryption.CreateDecryptor(), CryptoStreamMode.Write))
			{
                cs.Write(input, offset, length);
				// FlushFinalBlock processes the last cipher block before the plaintext is taken
				// from memory.
				cs.FlushFinalBlock();
                inflated = ms.ToArray();
			}

            // Encrypted blocks always carry zlib-compressed data, so they are inflated before
            // UTF-8 decoding.
            byte[] output = Unzip(inflated);

			return Encoding.UTF8.GetString(output);
		}

        public string Decrypt(byte[] input)
        {
            return Decrypt(input, 0, input.Length);
        }

        public string DecryptHex(string input)
        {
            byte[] buffer = XmlNode.HexToBytes(input);
            return Decrypt(buffer);
        }

        public byte[] Encrypt(byte[] input, int offset, int length)
        {
            byte[] encrypted = null;

            if (Encryption == null) throw new InvalidOperationException("Encryption not enabled");

            // record old uncompressed size
            int old_size = length;

            // compress
            byte[] zipped = Zip(input, offset, length);

			using (MemoryStream plaintext = new MemoryStream())
			{
    			// add header for old & new sizes, enable compression flag ('X'), 
    			// so server can correctly decrypt message
	    		byte[] header = new byte[9];
		    	// Nine zero bytes reserve room for the header, whose new size is known only after
		    	// encryption.
		    	Array.Clear(header, 0, header.Length);
			    plaintext.Write(header, 0, header.Length);
			    using (var cs = new CryptoStream(plaintext, Encryption.CreateEncryptor(), CryptoStreamMode.Write))
			    {
					cs.Write(zipped, 0, zipped.Length);
					cs.FlushFinalBlock();
				}
				encrypted = plaintext.ToArray();

				// write the new header back 
				int new_size = encrypted.Length - header.Length;
				using(MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						bw.Write((byte)BLOCK_COMP_START);
						// Both sizes are written big-endian through HostToNetworkOrder. Example:
						// 100 plaintext bytes whose compressed form encrypts to 64 bytes give a
						// 73-byte block with header 'X', 00 00 00 40, 00 00 00 64.
						bw.Write((uint)(IPAddress.HostToNetworkOrder(new_size)));
						bw.Write((uint)(IPAddress.HostToNetworkOrder(old_size)));
					}
					header = ms.ToArray();
				}

				// Overwrites the placeholder at the start of the ciphertext array.
				Array.Copy(header, encrypted, header.Length);
			}

            return encrypted;
        }

        public byte[] Encrypt(byte[] input)
        {
            return Encrypt(input, 0, input.Length);
        }

        public byte[] Encrypt(string input)
        {
            byte[] plaintext = Encoding.UTF8.GetBytes(input);
            return Encrypt(plaintext);
        }

        public byte[] EncryptHex(string input)
        {
            byte[] encrypted = Encrypt(input);
            // The hex text of the whole block, as UTF-8 bytes, is what HttpSocket posts when
            // encryption is on.
            return Encoding.UTF8.GetBytes(XmlNode.BytesToHex(encrypted));
        }

        #endregion Encryption

        #region Compression

        public byte[] Unzip(byte[] input, int offset, int length)
        {
            byte[] plaintext = null;
            using (MemoryStream ms = new MemoryStream())
            {
                // Inflates by writing zlib data into a decompressing ZlibStream. The output is
                // read only after that stream is disposed, so its last bytes have been flushed;
                // MemoryStream.ToArray still works after the stream is closed.
                using (Ionic.Zlib.ZlibStream z = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Decompress))
                {
                    z.Write(input, offset, length);
                }
                plaintext = ms.ToArray();
            }
            return plaintext;
        }

        public byte[] Unzip(byte[] input)
        {
            return Unzip(input, 0, input.Length);
        }

        public byte[] Zip(byte[] input, int offset, int length)
        {
            byte[] zipped = null;
            using (MemoryStream ms = new MemoryStream())
            {
                // Produces zlib-format data (header and checksum included), again read only after
                // the compressing stream is disposed so the final block is written.
                using (Ionic.Zlib.ZlibStream z = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Compress))
                {
                    z.Write(input, offset, length);
                }
                zipped = ms.ToArray();
            }

            return zipped;
        }

        public byte[] Zip(byte[] input)
        {
            return Zip(input, 0, input.Length);
        }
        #endregion Compression
    }
}
