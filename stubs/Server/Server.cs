// The replacement of the back-end server: the start command and the two transports on 127.0.0.1,
// TCP (messages ended by "\r\n.\r\n", an announce on connect) and HTTP (POST .../Connect and
// .../Command with the Session header); after ENCRYPT, messages are encrypted blocks (in hex on HTTP).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BackEnd
{
    public class Server
    {
        private static readonly byte[] Terminator = Encoding.ASCII.GetBytes("\r\n.\r\n");

        public Store Store { get; private set; }
        /// <summary>The TCP port listened on (the one chosen when 0 was asked for).</summary>
        public int Port { get; private set; }
        /// <summary>The HTTP port, 0 for none.</summary>
        public int HttpPort { get; private set; }
        public bool Verbose { get; set; }
        /// <summary>The encryption the announce offers: aes256, high, low or none.</summary>
        public string Encryption { get; set; } = "none";

        private TcpListener Tcp;
        private HttpListener Http;
        private readonly ConcurrentDictionary<string, Session> HttpSessions = new ConcurrentDictionary<string, Session>();
        private int Connections;

        public Server(Store store, int port, int http_port)
        {
            Store = store;
            Port = port;
            HttpPort = http_port;
        }

        public static int Main(string[] args)
        {
            int port = 1211;
            int http_port = -1;
            string store = null;
            bool verbose = false;
            string encryption = "none";
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(next); i++; break;
                    case "--http-port": http_port = int.Parse(next); i++; break;
                    case "--store": store = next; i++; break;
                    case "--verbose": verbose = true; break;
                    case "--encryption": encryption = next; i++; break;
                    default:
                        Console.Error.WriteLine("Unknown argument " + args[i]);
                        store = null;
                        i = args.Length;
                        break;
                }
            }
            if (store == null || !new[] { "aes256", "high", "low", "none" }.Contains(encryption))
            {
                Console.Error.WriteLine("usage: Server --store DIR [--port 1211] [--http-port PORT+1, 0 for none] [--encryption aes256|high|low|none] [--verbose]");
                return 2;
            }
            var server = new Server(new Store(store), port, http_port >= 0 ? http_port : port > 0 ? port + 1 : 0) { Verbose = verbose, Encryption = encryption };
            server.Start();
            Console.WriteLine("Store server on 127.0.0.1:" + server.Port + " (TCP)" + (server.HttpPort > 0 ? " and http://127.0.0.1:" + server.HttpPort + "/ (HTTP)" : "") + ", encryption " + encryption + ", store " + server.Store.Root);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            Tcp = new TcpListener(IPAddress.Loopback, Port);
            Tcp.Start();
            Port = ((IPEndPoint)Tcp.LocalEndpoint).Port;
            Background(AcceptTcp);
            if (HttpPort > 0)
            {
                Http = new HttpListener();
                Http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
                Http.Start();
                Background(AcceptHttp);
            }
        }

        public void Stop()
        {
            Tcp?.Stop();
            Http?.Close();
        }

        private static void Background(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();

        private void Log(string text)
        {
            if (Verbose)
                Console.WriteLine(text);
        }

        // TCP

        private void AcceptTcp()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Tcp.AcceptTcpClient();
                    Background(() => ServeTcp(client));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private void ServeTcp(TcpClient client)
        {
            int conn = Interlocked.Increment(ref Connections);
            var session = new Session(Store, Encryption);
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    Send(stream, session.Announce());
                    byte[] buffer = new byte[65536];
                    int used = 0;
                    while (!session.Closed)
                    {
                        if (used == buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        int read = stream.Read(buffer, used, buffer.Length - used);
                        if (read == 0)
                            break;
                        used += read;
                        if (buffer[0] == (byte)'X' && session.Cipher == null)
                        {
                            // A compressed or encrypted block: only sent after ENCRYPT.
                            Send(stream, "<ERROR>Encrypted messages are not accepted</ERROR>");
                            break;
                        }
                        string request;
                        while (used > 0 && !session.Closed && (request = Take(session, buffer, ref used, out bool block)) != null)
                        {
                            if (request.Length == 0)
                                continue;
                            string reply = session.Handle(request, out string command);
                            Log("[" + conn + "] " + command + " -> " + reply.Substring(0, Math.Min(reply.Length, 200)));
                            if (block)
                                stream.Write(session.Seal(reply));
                            else
                                Send(stream, reply);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Takes the first whole message off the buffer: a block (once the session has a key) or the
        /// text before the terminator; null while it is not all there.
        /// </summary>
        private static string Take(Session session, byte[] buffer, ref int used, out bool block)
        {
            string request;
            int taken;
            block = session.Cipher != null && buffer[0] == (byte)'X';
            if (block)
            {
                taken = used < 9 ? -1 : 9 + BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(1));
                if (taken < 0 || taken > used)
                    return null;
                request = session.Open(buffer, taken);
            }
            else
            {
                int end = Find(buffer, used, Terminator);
                if (end < 0)
                    return null;
                request = Encoding.UTF8.GetString(buffer, 0, end).Trim();
                taken = end + Terminator.Length;
            }
            Array.Copy(buffer, taken, buffer, 0, used - taken);
            used -= taken;
            return request;
        }

        /// <summary>Where the pattern starts in the buffer's first bytes, or -1.</summary>
        private static int Find(byte[] buffer, int used, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= used; i++)
            {
                int j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private static void Send(Stream stream, string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            stream.Write(data, 0, data.Length);
            stream.Write(Terminator, 0, Terminator.Length);
            stream.Flush();
        }

        // HTTP

        private void AcceptHttp()
        {
            try
            {
                while (Http.IsListening)
                {
                    HttpListenerContext context = Http.GetContext();
                    Background(() => ServeHttp(context));
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>/Connect opens a session (its id in the Session header) and answers the announce; /Command answers a request of that session, a block in hex for a block in hex. Always 200.</summary>
        private void ServeHttp(HttpListenerContext context)
        {
            string reply;
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            if (path.EndsWith("/Connect", StringComparison.OrdinalIgnoreCase))
            {
                string id = Guid.NewGuid().ToString("N");
                var session = HttpSessions[id] = new Session(Store, Encryption);
                context.Response.Headers["Session"] = id;
                reply = session.Announce();
                Log("[http " + id + "] connect");
            }
            else if (path.EndsWith("/Command", StringComparison.OrdinalIgnoreCase))
            {
                string id = context.Request.Headers["Session"] ?? "";
                if (HttpSessions.TryGetValue(id, out Session session))
                {
                    context.Response.Headers["Session"] = id;
                    bool block = session.Cipher != null && !body.StartsWith('<');
                    if (block)
                    {
                        byte[] sealed_body = Convert.FromHexString(body.Trim());
                        body = session.Open(sealed_body, sealed_body.Length);
                    }
                    reply = session.Handle(body, out string command);
                    if (session.Closed)
                        HttpSessions.TryRemove(id, out _);
                    Log("[http " + id + "] " + command + " -> " + reply.Substring(0, Math.Min(reply.Length, 200)));
                    if (block)
                        reply = Convert.ToHexString(session.Seal(reply));
                }
                else
                    reply = "<ERROR>Unknown session</ERROR>";
            }
            else
                reply = "<ERROR>Unknown address " + WebUtility.HtmlEncode(path) + "</ERROR>";

            byte[] data = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
