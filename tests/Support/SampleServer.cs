using System;
using System.IO;

namespace Tests.Support
{
    /// <summary>
    /// The back-end server replacement (stubs/Server) in this process, on a free loopback port
    /// (TCP only), over a fresh copy of its sample store. Each instance has its own store, so
    /// tests running at once don't share records.
    /// </summary>
    public sealed class SampleServer : IDisposable
    {
        public BackEnd.Server Server { get; private set; }

        /// <summary>The store folder, a copy of stubs/Server/sample that the server writes into.</summary>
        public string Store { get; private set; }

        public int Port => Server.Port;

        /// <summary>The address as the user types it into the app ("127.0.0.1:PORT").</summary>
        public string Address => "127.0.0.1:" + Port;

        /// <param name="prepare">Changes the copied store before the server starts (e.g. writes prefs.xml).</param>
        /// <param name="encryption">The encryption the server offers (aes256, high, low, none).</param>
        public SampleServer(Action<string> prepare = null, string encryption = "none")
        {
            Store = Folders.Fresh("store");
            Folders.Copy(Path.Combine(AppContext.BaseDirectory, "ServerSample"), Store);
            prepare?.Invoke(Store);
            Server = new BackEnd.Server(new BackEnd.Store(Store), 0, 0) { Encryption = encryption };
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            Folders.Delete(Store);
        }
    }

    /// <summary>Fresh temporary folders for stores and devices.</summary>
    public static class Folders
    {
        public static string Fresh(string kind)
        {
            string path = Path.Combine(Path.GetTempPath(), "fielddata-tests", kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public static void Delete(string path)
        {
            try { Directory.Delete(path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
