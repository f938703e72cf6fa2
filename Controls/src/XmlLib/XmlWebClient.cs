/*
 * Wraps an HttpClient to post byte arrays to endpoints under a base URL, carrying a session id in
 * a "Session" header that each response can replace. UploadData blocks on the send, bounded by the
 * client's timeout and a cancellation token, so CancelAsync from another thread can end a pending
 * post. Failures are mapped to "Cancelled by user" or a timeout message. A client is built either
 * from a base URL or from a previous client whose server, session and flags it copies, which is
 * how HttpSocket changes the timeout without losing the session.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Locale = Lanlavo.Locale;

namespace XmlLib
{
    // Custom class to allow setting session IDs
    public class XmlWebClient : IDisposable
    {
        /// <summary>
        /// The header name used both to send the session id and to read a new one from responses.
        /// </summary>
        private const string SessionKey = "Session";
        
        private bool UseStd;
        private bool Insecure;
        private bool Cancelled;
        private bool Active;

        private System.Net.Http.HttpClient Client;
        private System.Net.Http.HttpClientHandler MessageHandler;
        
        public int Timeout
        {
            // The cast applies to TotalSeconds before multiplying, so milliseconds are dropped: a
            // timeout set to 10500 reads back as 10000.
            get { return (int)Client.Timeout.TotalSeconds * 1000; }
            // Example: 10500 becomes 10 seconds plus 500 milliseconds.
            set { Client.Timeout = new TimeSpan(0, 0, 0, value / 1000, value % 1000); }
        }

        public string Session { get; set; }

        private string Server = "";
        /// <summary>
        /// Created once per client; CancelAsync cancels it to end the wait in UploadData.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public XmlWebClient(string server, XmlWebClient old_client, int timeout)
        {
            // When a previous client is given, its already-normalised server is used and the
            // server argument is ignored.
            if (old_client != null)
            {
                Server = old_client.Server;
                Session = old_client.Session;
                UseStd = old_client.UseStd;
                Insecure = old_client.Insecure;
            }
            else
            {
                Server = server;
            }

            if (Server.EndsWith("/std/", StringComparison.OrdinalIgnoreCase))
            {
                Server = Server.Substring(0, Server.Length - 4);
                UseStd = true;
            }
            if(Server.EndsWith("/nocert/", StringComparison.OrdinalIgnoreCase))
            {
                Server = Server.Substring(0, Server.Length - 7);
                UseStd = true;
                Insecure = true;
            }

            // Without UseStd the ModernHttpClient native handler is used; otherwise HttpClient
            // runs with its default handler.
            if (!UseStd)
            {
                MessageHandler = new ModernHttpClient.NativeMessageHandler();
                // ServicePointManager settings are process-wide, so each new client resets them
                // for every HTTP connection in the process.
                System.Net.ServicePointManager.UseNagleAlgorithm = true;
                System.Net.ServicePointManager.Expect100Continue = false;
                Client = new System.Net.Http.HttpClient(MessageHandler);
            }
            else
            {
                System.Net.ServicePointManager.UseNagleAlgorithm = true;
                System.Net.ServicePointManager.Expect100Continue = false;
                Client = new System.Net.Http.HttpClient();
            }

            if (Insecure)
            {
                // callback to override certificate of MonoAndroid.MonoRuntimeException :
                // The authentication or decryption has failed.
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        (sender, certificate, chain, sslPolicyErrors) => { return true; }; // *** WARNING - Security Hole ***
                }
            }
            else
            {
                // should not be set if we're using a secure connection
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback != null)
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = null;       // reset to default
                }
            }

            // Idle connections may be released after 10 milliseconds.
            System.Net.ServicePointManager.MaxServicePointIdleTime = 10;

            Timeout = timeout;
        }

        public void Dispose()
        {
            if (Client != null)
            {
                Client.Dispose();
            }
            Client = null;
        }

        public byte[] UploadData(string url, byte[] data)
        {
            try
            {
                // Server ends with "/", so the endpoint name is appended directly, as in
                // "…/Command".
                var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Server + url);
                var content = new System.Net.Http.ByteArrayContent(data);
                message.Content = content;
                message.Headers.Add("Accept", "*/*");

                if (!String.IsNullOrEmpty(Session))
                {
                    message.Headers.Add(SessionKey, Session);
                }

                // Helper variables when cancelling. These are used by the HttpSocket
                // to prevent further requests being sent while a post is pending or being aborted.
                //
                // The Client.CancelPendingRequests() function actually throws an exception when
                // called while the request is pending, so I try to catch that and let it pass..
                Cancelled = false;
                // Active marks the window in which CancelAsync may cancel the token.
                Active = true;

                System.Net.Http.HttpResponseMessage result = null;
                try
                {
                    var task = Client.SendAsync(message, System.Net.Http.HttpCompletionOption.ResponseContentRead);
                    // Waits at most Timeout milliseconds. A cancelled token makes Wait throw, and
                    // that exception is then reported as "Cancelled by user".
                    if (!task.Wait(this.Timeout, cts.Token))
                    {
                        throw new TimeoutException(Locale.Res.ErrTimeoutWaitingForHttpProxy);
                    }
                    result = task.Result;
                }
                finally
                {
                    Active = false;
                }

                // update session id, if returned from server
                if (result.Headers.Contains(SessionKey))
                {
                    // Only the first value of the header is kept; responses without the header
                    // leave the current session unchanged.
                    Session = result.Headers.GetValues(SessionKey).FirstOrDefault();
                }

                // Return data object
                return result.Content.ReadAsByteArrayAsync().Result;
            }
            catch (Exception ex)
            {
                if (Client != null)
                {
                    try
                    {
                        // Any remaining request on this client is cancelled after a failure;
                        // errors from that call are only written to the console.
                        Client.CancelPendingRequests();
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine(ex2.GetMessage());
                    }
                }


                // A user cancel takes precedence. Otherwise a TaskCanceledException wrapped in an
                // AggregateException, as raised when HttpClient's own timeout expires, becomes a
                // TimeoutException.
                if (Cancelled)
                {
                    ex = new Exception("Cancelled by user");
                }
                else if (ex is AggregateException && ex.InnerException != null && ex.InnerException is TaskCanceledException)
                {
                    ex = new TimeoutException(Locale.Res.ErrTimeoutWaitingForHttpProxy);
                }

                throw ex;
            }
        }

        public void CancelAsync()
        {
            // Acts only while UploadData is waiting on a send; at other times the call does
            // nothing.
            if(Active)
            {
                // when running on older Droid runtime, false, this will get stuck in the pending call for too long
                Cancelled = true;
                cts.Cancel();
            }
        }
    }
}
