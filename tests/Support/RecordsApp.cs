using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Xunit;

namespace Tests.Support
{
    /// <summary>
    /// Tests that drive the app inside the test process share its one platform (the stand-ins keep
    /// their state in statics), so they run one at a time, after the parallel ones.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class InProcessApp
    {
        public const string Name = "app in process";
    }

    /// <summary>
    /// The app started in this test process as the host starts it (the Application class, then the
    /// launcher), on a UI thread of its own that runs the main looper. Steps run on that thread, and
    /// after each the UI queue and the background tasks run until idle, as after a runner line.
    /// The sample app is installed in the home folder as the App Manager leaves it, with the user
    /// logged in. Behind the licence check, tests reach the app's objects directly.
    /// </summary>
    public sealed class RecordsApp
    {
        private static RecordsApp instance;
        private static readonly object gate = new object();

        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private Exception uiError;
        private readonly Thread uiThread;

        public string Device { get; private set; }
        public SampleServer Server { get; private set; }

        public static RecordsApp Instance
        {
            get
            {
                lock (gate)
                    return instance ??= new RecordsApp();
            }
        }

        private RecordsApp()
        {
            Device = Folders.Fresh("device");
            var thread = uiThread = new Thread(() =>
            {
                Android.OS.Looper.PrepareMainLooper();
                foreach (Action a in work.GetConsumingEnumerable())
                    a();
            });
            thread.IsBackground = true;
            thread.Start();
            Ui(Boot);
        }

        private void Boot()
        {
            Android.OS.Environment.Root = Device;
            ActivityThread.AppAssembly = typeof(Lanlavo.Resource).Assembly;
            ActivityThread.CreateApplication();
            string home = Global.Constants.HomePath;
            Directory.CreateDirectory(home);
            string scripts = Path.Combine(AppContext.BaseDirectory, "ServerSample", "scripts");
            foreach (string file in Directory.GetFiles(scripts))
                File.Copy(file, Path.Combine(home, Path.GetFileName(file)), true);
            Common.ScriptManager.Instance.Reload();
            Lanlavo.Common.AuthenticationRepository.Instance.SetIsLoggedIn(true);
            ActivityThread.Launch();
        }

        /// <summary>Runs a step on the UI thread, then lets the app run until idle (a step that is
        /// already on the UI thread just runs).</summary>
        public T Ui<T>(Func<T> step)
        {
            if (Thread.CurrentThread == uiThread)
                return step();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        result = step();
                        Idle();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    error ??= uiError;
                    uiError = null;
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception("on the UI thread: " + error.Message, error);
            return result;
        }

        public void Ui(Action step) => Ui(() => { step(); return 0; });

        // A task's end is posted to the UI thread just after the task stops counting as active, so
        // the queue is run again until a pass finds nothing to do.
        private void Idle()
        {
            var start = DateTime.UtcNow;
            while (Android.OS.Looper.MainLooper.RunUntilIdle(100,
                () => (Common.TaskManager.Instance?.IsActive ?? false)
                    && !Dialog.Open.Any(d => !(d is ProgressDialog))
                    && DateTime.UtcNow - start < TimeSpan.FromMinutes(1),
                e => uiError ??= e) > 0 && DateTime.UtcNow - start < TimeSpan.FromMinutes(1))
            {
            }
        }

        /// <summary>
        /// Waits for the background task to end even while a dialog is open (which otherwise counts
        /// as a task waiting for the user), as for a search that fills a dialog already shown.
        /// </summary>
        public void Settle() => Ui(() =>
        {
            var start = DateTime.UtcNow;
            while ((Common.TaskManager.Instance?.IsActive ?? false) && DateTime.UtcNow - start < TimeSpan.FromSeconds(30))
                Android.OS.Looper.MainLooper.RunUntilIdle(20);
        });

        /// <summary>
        /// A layout pass of the screen, as Android makes before it draws a frame (the stand-in
        /// lays out only when asked): views that wait for their size, as a map does, go on then.
        /// </summary>
        public void Layout() => Ui(() =>
        {
            var top = ActivityThread.Top;
            var m = top.Resources.DisplayMetrics;
            var decor = top.Window.DecorView;
            decor.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(m.WidthPixels, Android.Views.MeasureSpecMode.Exactly),
                Android.Views.View.MeasureSpec.MakeMeasureSpec(m.HeightPixels, Android.Views.MeasureSpecMode.Exactly));
            decor.Layout(0, 0, m.WidthPixels, m.HeightPixels);
        });

        /// <summary>A runner line (tap, type, back, scan ...); its answer.</summary>
        public string Do(string line) => Ui(() => Host.Commands.Run(line));

        /// <summary>What the runner's "screen" line shows.</summary>
        public string Screen() => Ui(() => Host.Screen.Describe(true));

        public Listview.Window List => Listview.Window.Instance;

        /// <summary>
        /// Back to the launcher with an empty cache, signed in to a new server over a fresh copy of
        /// the sample store, then opens the sample app, which downloads its records. encryption is
        /// the network's cache encryption (None, Shared, Private).
        /// </summary>
        public static RecordsApp Open(SampleServer server, string encryption = "None")
        {
            RecordsApp app = Instance;
            app.Server = server;
            app.Ui(() =>
            {
                Dialog.Open.Clear();
                foreach (Activity a in ActivityThread.Stack.Skip(1).Reverse().ToArray())
                    a.Finish();
            });
            app.Ui(() =>
            {
                Common.Preferences.Set("Network", "DRABELIOServer", server.Address);
                Common.Preferences.Set("Network", "username", "demo");
                Common.Preferences.Set("Network", "password", "demo123");
                Common.Preferences.Set("Network", "Encryption", encryption);
                Common.Preferences.Set("AutoUpdate", "AutoTimer", false);
                UI.DrabelioApplication.Instance.SetupAutoUpdate();
                Common.Preferences.Instance.Save();
                Common.Preferences.Set(Common.Preferences.AttrSystemInternal, Common.Preferences.AttrLocked, false);
                Common.Preferences.Instance.Save();
                App.Delete();
            });
            app.Do("tap Work Orders");
            return app;
        }

        /// <summary>The sample app.</summary>
        public static Common.Script App => Common.ScriptManager.Instance.Find("Work Orders");
    }
}
