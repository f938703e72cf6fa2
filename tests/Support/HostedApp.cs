using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests.Support
{
    /// <summary>
    /// The app as its start command runs it: the host runner (stubs/Host) in a child process on a
    /// fresh device folder. It creates the [Application], starts the MainLauncher activity, and
    /// then takes the runner's lines (screen, tap, type, back, scan, intent, push, alarm, ...); each
    /// answer is the runner's text up to its "---" line, with what the app logged meanwhile before
    /// it. A child process keeps the app's static state and its crash exits apart from the tests.
    /// </summary>
    public sealed class HostedApp : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(120);

        private Process Host;
        private BlockingCollection<string> Lines;
        private readonly StringBuilder Errors = new StringBuilder();
        private readonly bool OwnDevice;

        /// <summary>The device's storage folder; the app's home folder is under it.</summary>
        public string Device { get; private set; }

        /// <summary>The app's home folder (its private files: apps, caches, preferences, crash.log).</summary>
        public string Home => HomeOf(Device);

        /// <summary>The app's home folder on a device folder, as the platform stand-in places it (by the manifest's package).</summary>
        public static string HomeOf(string device)
        {
            string package = (string)System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root.Attribute("package");
            return Path.Combine(device, "data", "data", package, "files");
        }

        /// <summary>The answer the runner gave at start (the first screen).</summary>
        public string Started { get; private set; }

        /// <param name="device">An existing device folder (e.g. for a second start on the same device, which the caller deletes); a fresh one when null.</param>
        /// <param name="prepareHome">Writes into the app's home folder before the start (e.g. a crash.log).</param>
        public HostedApp(string device = null, Action<string> prepareHome = null)
        {
            OwnDevice = device == null;
            Device = device ?? Folders.Fresh("device");
            if (prepareHome != null)
            {
                Directory.CreateDirectory(Home);
                prepareHome(Home);
            }
            Start();
        }

        /// <summary>Ends the app and starts it again on the same device; returns the new first screen.</summary>
        public string Restart()
        {
            Quit();
            Start();
            return Started;
        }

        private void Start()
        {
            var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Device,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--device", Device })
                start.ArgumentList.Add(arg);
            Host = Process.Start(start);
            var lines = Lines = new BlockingCollection<string>();
            Host.OutputDataReceived += (s, e) => { if (e.Data == null) lines.CompleteAdding(); else lines.Add(e.Data); };
            Host.ErrorDataReceived += (s, e) => { lock (Errors) Errors.AppendLine(e.Data); };
            Host.BeginOutputReadLine();
            Host.BeginErrorReadLine();
            Started = Answer();
        }

        /// <summary>Runs one of the runner's lines and returns its answer.</summary>
        public string Do(string line)
        {
            Host.StandardInput.WriteLine(line);
            Host.StandardInput.Flush();
            return Answer();
        }

        /// <summary>Runs the lines one after another and returns the last answer.</summary>
        public string Do(params string[] lines)
        {
            string answer = null;
            foreach (string line in lines)
                answer = Do(line);
            return answer;
        }

        public string Screen() => Do("screen");

        /// <summary>What the app wrote to standard error so far.</summary>
        public string ErrorOutput
        {
            get { lock (Errors) return Errors.ToString(); }
        }

        private string Answer()
        {
            var text = new StringBuilder();
            var until = DateTime.UtcNow + Wait;
            while (true)
            {
                string line;
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Lines.TryTake(out line, left))
                {
                    if (Lines.IsCompleted)
                        return text.Append("(the host ended)\n").ToString();
                    throw new TimeoutException("The host gave no answer in " + Wait.TotalSeconds + " s:\n" + text + ErrorOutput);
                }
                if (line == "---")
                    return text.ToString();
                text.Append(line).Append('\n');
            }
        }

        public void Dispose()
        {
            Quit();
            if (OwnDevice)
                Folders.Delete(Device);
        }

        private void Quit()
        {
            try
            {
                if (!Host.HasExited)
                {
                    Host.StandardInput.WriteLine("quit");
                    Host.StandardInput.Flush();
                    if (!Host.WaitForExit(5000))
                        Host.Kill(true);
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            Host.Dispose();
        }
    }
}
