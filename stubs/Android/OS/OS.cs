// Stand-in for Android.OS: Bundle, Build, the device storage (Environment), Process, PowerManager,
// SystemClock and IParcelable.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Android.OS
{
    public partial interface IParcelable : Android.Runtime.IJavaObject { }

    // A map of named values (intent extras, saved state, message data).
    public sealed partial class Bundle : IParcelable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle() { }
        public Bundle(Bundle b) { if (b != null) foreach (var kv in b.values) values[kv.Key] = kv.Value; }

        private T Value<T>(string key, T defaultValue) => key != null && values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => Value<string>(key, null);
        public void PutInt(string key, int value) => values[key] = value;
        public void PutBoolean(string key, bool value) => values[key] = value;
        public void PutStringArray(string key, string[] value) => values[key] = value;
        public void PutParcelable(string key, IParcelable value) => values[key] = value;
        public Java.Lang.Object GetParcelable(string key) => Value<object>(key, null) as Java.Lang.Object;

        // The keys and the values as put, for the system's own reading (another app's activity).
        internal ICollection<string> Keys => values.Keys;
        internal object Get(string key) => Value<object>(key, null);

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in values) parts.Add(kv.Key + "=" + kv.Value);
            return "Bundle[{" + string.Join(", ", parts) + "}]";
        }
    }

    public enum BuildVersionCodes
    {
        Base = 1, Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33, UpsideDownCake = 34,
    }

    // The device the app believes it runs on. Settable by the host and tests.
    public static partial class Build
    {
        public static string Manufacturer { get; set; } = "Host";
        public static string Model { get; set; } = "Stand-in";

        public static partial class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
            public static string Release { get; set; } = "13";
        }
    }

    // The device storage: every path of the device lies under Root, the folder the host is given.
    public static partial class Environment
    {
        private static string root;

        public static string Root
        {
            get => root ??= System.IO.Path.Combine(System.IO.Path.GetTempPath(), "device");
            set => root = value == null ? null : System.IO.Path.GetFullPath(value);
        }

        public static Java.IO.File ExternalStorageDirectory => Dir("storage", "emulated", "0");
        public static Java.IO.File RootDirectory => Dir("system");
        public static Java.IO.File DataDirectory => Dir("data");

        private static Java.IO.File Dir(params string[] parts)
        {
            var all = new string[parts.Length + 1];
            all[0] = Root;
            parts.CopyTo(all, 1);
            return new Java.IO.File(System.IO.Path.Combine(all));
        }
    }

    public static partial class Process
    {
        public static int MyPid() => System.Environment.ProcessId;

        // Ends the app's process, as killing it on the device does.
        public static void KillProcess(int pid)
        {
            if (pid == System.Environment.ProcessId)
            {
                Console.Out.Flush();
                System.Environment.Exit(10);
            }
        }
    }

    public static partial class SystemClock
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        // The host's clock offset, so that alarms can be brought due without waiting.
        public static long Offset { get; set; }
        public static long ElapsedRealtime() => clock.ElapsedMilliseconds + Offset;
        public static long UptimeMillis() => clock.ElapsedMilliseconds;
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 0x10000000, OnAfterRelease = 0x20000000,
    }

    public partial class PowerManager : Java.Lang.Object
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(levelAndFlags, tag);

        public partial class WakeLock : Java.Lang.Object
        {
            internal WakeLock(WakeLockFlags flags, string tag) { }
            public void Acquire() { }
            public void Release() { }
        }
    }
}
