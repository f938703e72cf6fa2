// The Android system's part for the app on the stand-in platform: the start command. It sets the
// device storage, creates the [Application] class and starts the [Activity(MainLauncher = true)]
// activity (both found from their attributes, as Android reads the manifest), then reads a user's
// actions as lines from standard input, lets the UI queue and the background tasks run until idle
// after each, lays out and draws the screen in front, and answers on standard output. Each answer
// ends with a line "---".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Host
{
    public static class Program
    {
        private static Assembly app;

        public static int Main(string[] args)
        {
            var device = "device";
            for (var i = 0; i < args.Length; i++)
                if (args[i] == "--device" && i + 1 < args.Length) device = args[++i];
            Directory.CreateDirectory(device);
            Android.OS.Environment.Root = device;

            var manifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            if (File.Exists(manifest))
                Context.Package = (string)XDocument.Load(manifest).Root?.Attribute("package") ?? Context.Package;

            // This thread is the app's UI thread.
            Looper.PrepareMainLooper();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception, "a background thread");

            app = Assembly.Load("FieldData");
            ActivityThread.AppAssembly = app;
            Console.WriteLine("device " + Android.OS.Environment.Root + ", package " + Context.Package);

            Run(() => ActivityThread.CreateApplication(), "the application's start");
            Run(ActivityThread.Launch, "the launch");
            Idle();
            Answer(Screen.Describe(true));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                string reply;
                try
                {
                    reply = Commands.Run(line);
                }
                catch (Exception e)
                {
                    reply = "error: " + e.Message;
                }
                Idle();
                Answer(reply + Screen.Toasts());
            }
            return 0;
        }

        private static void Answer(string text)
        {
            Console.WriteLine(text.TrimEnd('\n'));
            Console.WriteLine("---");
            Console.Out.Flush();
        }

        private static void Run(Action a, string what)
        {
            try { a(); }
            catch (Exception e) { Crash(e, what); }
        }

        // An exception nothing caught ends the app, after the app's own handler has seen it.
        private static void Crash(Exception e, string where)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Console.WriteLine("crash in " + where + ": " + e);
            if (!AndroidEnvironment.RaiseUnhandled(e))
                Java.Lang.Thread.DefaultUncaughtExceptionHandler?.UncaughtException(null, e as Java.Lang.Throwable ?? new Java.Lang.Throwable(e.Message, e));
            Console.Out.Flush();
            System.Environment.Exit(1);
        }

        // True while the app's task manager runs a background task.
        private static bool TaskActive()
        {
            var manager = app.GetType("UI.DrabelioActivity")?.GetField("_Manager", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return manager != null && (bool)(manager.GetType().GetProperty("IsActive")?.GetValue(manager) ?? false);
        }

        // The text of the progress dialog in front (its title and message), and since when it shows.
        private static string progressText;
        private static DateTime progressSince;

        // True once the progress dialog in front has shown the same text for 5 s: its task goes
        // on while the user watches it, and may press its Cancel.
        private static bool ProgressStill()
        {
            var text = Android.App.Dialog.Front is ProgressDialog p ? p.Title + "\n" + p.Message : null;
            if (text != progressText)
            {
                progressText = text;
                progressSince = DateTime.UtcNow;
            }
            return text != null && DateTime.UtcNow - progressSince >= TimeSpan.FromSeconds(5);
        }

        // Runs the UI queue until nothing is due and no background task runs (a task that waits
        // for an answer in a dialog, or whose progress dialog shows no change, counts as idle), at
        // most a minute; then lays out the screen.
        public static void Idle()
        {
            var start = DateTime.UtcNow;
            void RunQueue() => Looper.MainLooper.RunUntilIdle(200,
                () => TaskActive() && !Android.App.Dialog.Open.Any(d => !(d is ProgressDialog)) && !ProgressStill() && DateTime.UtcNow - start < TimeSpan.FromMinutes(1),
                e => Crash(e, "the UI thread"));
            var alarms = (AlarmManager)SystemServices.Get(Context.AlarmService, Application.Context);
            do RunQueue();
            while (alarms != null && alarms.FireDue(false) > 0);

            // Then the screen in front is laid out (views that wait for their size, such as a map
            // or a data grid, go on then) and drawn, as Android draws a frame, and what that posts runs.
            var top = ActivityThread.Top;
            if (top?.Window?.DecorView != null)
            {
                Run(() => LayOut(top), "the layout");
                Run(() => Draw(top), "the drawing");
                RunQueue();
            }
        }

        // Draws the screen in front: the activity's window onto a canvas of the screen's size, then
        // each open popup's onto one of its own, so the views' own drawing runs as in a frame.
        public static void Draw(Activity top)
        {
            var windows = new List<Android.Views.View> { top.Window.DecorView };
            windows.AddRange(Android.Widget.PopupWindow.Open.Where(p => p.IsShowing && p.ContentView != null).Select(p => p.ContentView.RootView));
            foreach (var root in windows.Where(r => r.Width > 0 && r.Height > 0))
                using (var bitmap = Android.Graphics.Bitmap.CreateBitmap(root.Width, root.Height, Android.Graphics.Bitmap.Config.Argb8888))
                using (var canvas = new Android.Graphics.Canvas(bitmap))
                    root.Draw(canvas);
        }

        // Measures and lays out the activity's window at the screen's size.
        public static void LayOut(Activity top)
        {
            var m = top.Resources.DisplayMetrics;
            top.Window.DecorView.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(m.WidthPixels, Android.Views.MeasureSpecMode.Exactly),
                Android.Views.View.MeasureSpec.MakeMeasureSpec(m.HeightPixels, Android.Views.MeasureSpecMode.Exactly));
            top.Window.DecorView.Layout(0, 0, m.WidthPixels, m.HeightPixels);
        }
    }
}
