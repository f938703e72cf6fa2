/*
 * Sends XML requests to an XmlProxy server as HTTP POSTs through an XmlWebClient. Connect
 * normalises the server URL and posts to the "Connect" endpoint to get the announce node; after
 * that, WriteAndRead posts serialized messages to "Command". Once the owning XmlComm enables
 * encryption, request bodies are hex ciphertext made by the parent, and replies that are not XML
 * are decrypted by it. The link counts as open while the web client holds a session id or a
 * request is in flight.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Locale = Lanlavo.Locale;

namespace XmlLib
{
    // Implements a client-side version of the XmlComm librarys IXmlComm

	public class HttpSocket : IXmlComm, IDisposable
    {
        // HTTP/1.1 communication with an XmlProxy server

        private XmlComm Parent;
        private const int DEFAULT_TIMEOUT = 10000;
        private const char BLOCK_COMP_START = 'X';
        private const int BLOCK_HEADER_SIZE = 9;
        private const int DEFAULT_PORT = 1212;

        private XmlWebClient client;
        private string server;      // server url without endpoint - must end with "/"

        /// <summary>
        /// Set only for the length of Request, so IsOpen stays true while a post is pending, even
        /// before the server has handed out a session id.
        /// </summary>
        private bool request_active = false;
        private bool encryption = false;

        public HttpSocket(XmlComm parent)
        {
            Parent = parent;
        }

        public void Dispose()
        {
            Close(true);
            if (client != null)
            {
                client.Dispose();
            }
            client = null;
        }

        public bool IsOpen()
        {
            return (client != null && (!string.IsNullOrEmpty(client.Session) || request_active));
        }

        public void SetEncryption(bool enabled)
        {
            encryption = enabled;
        }

        public void Connect(string remote_host, ref XmlNode announce)
        {
            Close(true);

            server = remote_host;

            // use default port (if not specified)
            UriBuilder builder = new UriBuilder(server);
            if (server.LastIndexOf(":") <= 5)   // http(6) or https(7)
            {
                builder.Port = DEFAULT_PORT;
            }
            server = builder.ToString();

            if (!server.EndsWith("/")) server += "/";

            // Goes through Request directly rather than WriteAndRead, because IsOpen is false
            // until a reply supplies a session id.
            announce = Request("Connect", "EMPTY", DEFAULT_TIMEOUT);
        }
        
        public void Close(bool abort)
        {
            if (client != null)
            {
                // A non-aborting close does nothing here; only an abort cancels the web client's
                // pending post.
                if (abort)
                {
                    client.CancelAsync();  // cancel any pending operation
                }
            }
        }

        public XmlNode Request(string command, string post_data, int timeout)
        {
            request_active = true;
            try
            {
                // close and re-open client if timeout was changed
                if (client == null || timeout != client.Timeout)
                {
                    // The replacement is built before the old client is disposed so that its
                    // session id, server and flags can be copied from it. When an old client
                    // exists, the server argument is not used.
                    XmlWebClient new_client = new XmlWebClient(server, client, timeout);   // copies session id
                    if (client != null)
                    {
                        client.Dispose();
                    }
                    client = new_client;
                }

                // send request - "Command.xml"
                byte[] buffer = null;
                if (encryption)
                {
                    buffer = Parent.EncryptHex(post_data);
                }
                else
                {
                    buffer = Encoding.UTF8.GetBytes(post_data);
                }
                byte[] reply = client.UploadData(command, buffer);

                // after login/connect - attempt to decrypt
                string result = Encoding.UTF8.GetString(reply);
                // A reply that already starts with "<" is taken as plain XML even with encryption
                // on; anything else is treated as hex ciphertext.
                if (!result.StartsWith("<") && encryption)
                {
                    result = Parent.DecryptHex(result);
                }
                return new XmlNode(result);
            }
            finally
            {
                request_active = false;
            }
        }



        public XmlNode WriteAndRead(XmlNode msg, int timeout)
        {
            // Connect must have produced a session id first, since IsOpen depends on it.
            if (!IsOpen()) throw new InvalidOperationException(Locale.Res.ErrSocketNotOpen);

			string xml = msg.Xml();
            XmlNode result = Request("Command", xml, timeout);
            return result;
		}


    }
}
