// Stand-in for Android.Content.Context and ContextWrapper: one process, so every context shares the
// application's package, resources, storage folders (under the device folder) and system services.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract partial class Context
    {
        public const string AlarmService = "alarm";
        public const string ClipboardService = "clipboard";
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string NfcService = "nfc";
        public const string PowerService = "power";
        public const string TelephonyService = "phone";
        public const string UsbService = "usb";
        public const string WindowService = "window";

        protected Context() { }
        protected Context(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        // The package name, from the app's manifest (the host sets it).
        public static string Package { get; set; } = "app";

        public virtual string PackageName => Package;
        public virtual Context ApplicationContext => Application.Context;
        public virtual Resources Resources => Resources.Instance;
        public virtual AssetManager Assets => AssetManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;

        // The app's private folder on the device: <device>/data/data/<package>/files.
        private static Java.IO.File DataFolder(string name)
        {
            var path = System.IO.Path.Combine(Android.OS.Environment.DataDirectory.Path, "data", Package, name);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public virtual Java.IO.File FilesDir => DataFolder("files");

        // <device>/storage/emulated/0/Android/data/<package>/files[/type]
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var path = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Android", "data", Package, "files");
            if (!string.IsNullOrEmpty(type)) path = System.IO.Path.Combine(path, type);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        // Every permission is granted on this device.
        public virtual Permission CheckSelfPermission(string permission) => Permission.Granted;

        public virtual void StartActivity(Intent intent) => ActivityThread.StartActivity(this, intent, -1, null);

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            ActivityThread.RegisterReceiver(receiver, filter);
            // This is always null here, even for a sticky broadcast such as the battery state,
            // which Android hands back as the intent last sent for the filter.
            return null;
        }

        public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(name, this);
    }

    public partial class ContextWrapper
    {
        public ContextWrapper() { }
        protected ContextWrapper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    // The system services, one per process. A service class is found by name in the stand-in
    // assembly (its part of the platform may be written apart) and made through its (Context) or
    // parameterless constructor.
    public static partial class SystemServices
    {
        private static readonly Dictionary<string, string> classes = new Dictionary<string, string>
        {
            [Context.AlarmService] = "Android.App.AlarmManager",
            [Context.ClipboardService] = "Android.Content.ClipboardManager",
            [Context.InputMethodService] = "Android.Views.InputMethods.InputMethodManager",
            [Context.LocationService] = "Android.Locations.LocationManager",
            [Context.NfcService] = "Android.Nfc.NfcManager",
            [Context.PowerService] = "Android.OS.PowerManager",
            [Context.TelephonyService] = "Android.Telephony.TelephonyManager",
            [Context.UsbService] = "Android.Hardware.Usb.UsbManager",
            [Context.WindowService] = "Android.Views.WindowManager",
        };

        private static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        public static Java.Lang.Object Get(string name, Context context)
        {
            lock (services)
            {
                if (services.TryGetValue(name, out var s)) return s;
                // A name outside these nine gives null here, while Android also serves many
                // others, such as the connectivity or vibrator services.
                if (!classes.TryGetValue(name, out var typeName)) return null;
                var type = typeof(SystemServices).Assembly.GetType(typeName);
                if (type == null) return null;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var appContext = Application.Context ?? context;
                var ctor = type.GetConstructor(flags, null, new[] { typeof(Context) }, null);
                if (ctor != null) s = (Java.Lang.Object)ctor.Invoke(new object[] { appContext });
                else
                {
                    var field = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    s = field != null ? (Java.Lang.Object)field.GetValue(null) : (Java.Lang.Object)Activator.CreateInstance(type, true);
                }
                services[name] = s;
                return s;
            }
        }

        // Sets the service object for a name (the device stand-ins and tests use this).
        public static void Set(string name, Java.Lang.Object service)
        {
            lock (services) services[name] = service;
        }
    }
}
