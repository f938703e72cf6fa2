// Stand-in for the Android system's part in running the app: the task's back stack of activities
// and their lifecycle, intents resolved to the app's components (as the manifest declares them
// with [Activity], [IntentFilter], [BroadcastReceiver]), broadcasts and registered receivers.
// Every transition runs on the UI thread's queue, as the system posts it there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public static partial class ActivityThread
    {
        private static readonly List<Activity> stack = new List<Activity>();
        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static Handler handler;
        private static Handler H => handler ??= new Handler(Looper.MainLooper);

        // The app's assembly, whose classes are the components.
        public static Assembly AppAssembly { get; set; }

        // Intents that no component of the app takes: the system would hand them to another app.
        public static List<Intent> OutsideIntents { get; } = new List<Intent>();

        // The activities of the task, bottom first.
        public static IReadOnlyList<Activity> Stack => stack;
        public static Activity Top => stack.Count > 0 ? stack[stack.Count - 1] : null;

        internal static bool IsTaskRoot(Activity a) => stack.Count > 0 && stack[0] == a;

        private static IEnumerable<Type> Types => AppAssembly == null ? Type.EmptyTypes : SafeTypes(AppAssembly);

        private static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static Type ApplicationType => Types.FirstOrDefault(t => t.IsSubclassOf(typeof(Application)) && t.GetCustomAttribute<ApplicationAttribute>() != null);

        public static Type MainActivityType => Types.FirstOrDefault(t => t.IsSubclassOf(typeof(Activity)) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        // Creates the [Application] class through its (IntPtr, JniHandleOwnership) constructor and
        // calls OnCreate.
        public static Application CreateApplication()
        {
            var type = ApplicationType ?? typeof(Application);
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
            var app = ctor != null
                ? (Application)ctor.Invoke(new object[] { Android.Runtime.JNIEnv.RegisterPeer(null), Android.Runtime.JniHandleOwnership.DoNotTransfer })
                : (Application)Activator.CreateInstance(type, true);
            app.OnCreate();
            return app;
        }

        // The launcher's intent: MAIN/LAUNCHER to the main activity.
        public static void Launch()
        {
            var type = MainActivityType ?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] class");
            var i = new Intent(Intent.ActionMain);
            i.AddCategory(Intent.CategoryLauncher);
            i.Component = type;
            i.AddFlags(ActivityFlags.NewTask);
            StartActivity(Application.Context, i, -1, null);
        }

        // ---- resolving intents ----
        // An activity started by the app itself with an implicit intent must take the DEFAULT
        // category; the system's own deliveries (a link, a notification) name the filter directly.
        private static bool Matches(IntentFilterAttribute f, Intent i, bool requireDefault)
        {
            if (f.Actions == null || !f.Actions.Contains(i.Action)) return false;
            var cats = new List<string>(i.Categories);
            if (requireDefault && !cats.Contains(Intent.CategoryDefault)) cats.Add(Intent.CategoryDefault);
            foreach (var c in cats)
                if (f.Categories == null || !f.Categories.Contains(c)) return false;
            var scheme = SchemeOf(i.Data);
            if (f.DataScheme != null) return scheme != null && string.Equals(scheme, f.DataScheme, StringComparison.OrdinalIgnoreCase);
            return scheme == null;
        }

        private static string SchemeOf(Android.Net.Uri uri)
        {
            var s = uri?.ToString();
            var colon = s == null ? -1 : s.IndexOf(':');
            return colon > 0 ? s.Substring(0, colon) : null;
        }

        // The app's activity class an intent starts, or null. An implicit intent reaches only
        // exported activities (an intent from the app itself reaches its own).
        public static Type ResolveActivity(Intent i, bool fromOutside)
        {
            if (i.Component != null) return typeof(Activity).IsAssignableFrom(i.Component) ? i.Component : null;
            if (i.Action == Intent.ActionMain && i.Categories.Contains(Intent.CategoryLauncher)) return MainActivityType;
            foreach (var t in Types)
            {
                if (!t.IsSubclassOf(typeof(Activity))) continue;
                var a = t.GetCustomAttribute<ActivityAttribute>();
                if (a == null || (fromOutside && !a.Exported)) continue;
                if (t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, i, !fromOutside))) return t;
            }
            return null;
        }

        // ---- activities ----
        public static void StartActivity(Context from, Intent intent, int requestCode, Activity resultTo)
        {
            var copy = new Intent(intent);
            H.Post(() => DoStart(from, copy, requestCode, resultTo, false));
        }

        // An intent the system delivers from outside the app (a link, a notification).
        public static void DeliverFromOutside(Intent intent)
        {
            var copy = new Intent(intent);
            if (!copy.Flags.HasFlag(ActivityFlags.NewTask)) copy.AddFlags(ActivityFlags.NewTask);
            H.Post(() => DoStart(null, copy, -1, null, true));
        }

        private static LaunchMode ModeOf(Type t) => t.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;

        private static void DoStart(Context from, Intent intent, int requestCode, Activity resultTo, bool fromOutside)
        {
            var type = ResolveActivity(intent, fromOutside);
            if (type == null)
            {
                // Another app's activity: it comes to the front until the user goes back.
                OutsideIntents.Add(intent);
                Console.WriteLine("ActivityThread: started outside the app: " + intent);
                type = typeof(OutsideActivity);
            }
            var top = Top;
            var singleTop = intent.Flags.HasFlag(ActivityFlags.SingleTop) || ModeOf(type) == LaunchMode.SingleTop;

            if (intent.Flags.HasFlag(ActivityFlags.NewTask) && intent.Flags.HasFlag(ActivityFlags.ClearTask))
            {
                // The task is emptied and the activity starts as its root.
                foreach (var a in stack.ToArray()) a.IsFinishing = true;
            }
            else if (intent.Flags.HasFlag(ActivityFlags.ClearTop) && stack.Any(a => a.GetType() == type))
            {
                var target = stack.Last(a => a.GetType() == type);
                for (var k = stack.IndexOf(target) + 1; k < stack.Count; k++) stack[k].IsFinishing = true;
                if (singleTop)
                {
                    RemoveFinishing(target);
                    NewIntent(target, intent);
                    return;
                }
                target.IsFinishing = true;
            }
            else if (top != null && !top.IsFinishing && top.GetType() == type && singleTop)
            {
                NewIntent(top, intent);
                return;
            }
            else if (intent.Action == Intent.ActionMain && intent.Categories.Contains(Intent.CategoryLauncher) && top != null
                     && stack[0].GetType() == type && intent.Flags.HasFlag(ActivityFlags.NewTask))
            {
                // The launcher brings the existing task to the front.
                return;
            }

            var previous = Top;
            if (previous != null && previous.LifecycleState == Activity.State.Resumed) Pause(previous);

            var activity = (Activity)Activator.CreateInstance(type, true);
            activity.Intent = intent;
            if (requestCode >= 0 && resultTo != null)
            {
                activity.ResultTo = resultTo;
                activity.RequestCode = requestCode;
            }
            stack.Add(activity);
            activity.LifecycleState = Activity.State.Created;
            activity.PerformCreate(null);
            if (!activity.IsFinishing)
            {
                activity.LifecycleState = Activity.State.Started;
                activity.PerformStart();
            }
            if (!activity.IsFinishing)
            {
                activity.LifecycleState = Activity.State.Resumed;
                activity.PerformResume();
            }
            // Activities below that are finishing go; the one under stops once this one shows.
            foreach (var a in stack.ToArray())
            {
                if (a == activity) continue;
                if (a.IsFinishing) Destroy(a);
                else if (a.LifecycleState == Activity.State.Paused && !activity.IsFinishing) Stop(a);
            }
            if (activity.IsFinishing) Finish(activity);
        }

        private static void RemoveFinishing(Activity keep)
        {
            foreach (var a in stack.ToArray())
                if (a != keep && a.IsFinishing) Destroy(a);
        }

        private static void NewIntent(Activity a, Intent intent)
        {
            var resumed = a.LifecycleState == Activity.State.Resumed;
            if (resumed) Pause(a);
            a.Intent = intent;
            a.PerformNewIntent(intent);
            Bring(a);
        }

        private static void Pause(Activity a)
        {
            a.LifecycleState = Activity.State.Paused;
            a.PerformPause();
        }

        private static void Stop(Activity a)
        {
            a.LifecycleState = Activity.State.Stopped;
            a.PerformStop();
        }

        private static void Destroy(Activity a)
        {
            if (a.LifecycleState == Activity.State.Resumed) Pause(a);
            if (a.LifecycleState == Activity.State.Started || a.LifecycleState == Activity.State.Paused) Stop(a);
            stack.Remove(a);
            if (a.LifecycleState != Activity.State.Destroyed)
            {
                a.LifecycleState = Activity.State.Destroyed;
                a.PerformDestroy();
            }
            Dialog.CloseAll(a);
        }

        // Brings an activity of the stack to the front: restarted if stopped, then resumed.
        private static void Bring(Activity a)
        {
            if (a.LifecycleState == Activity.State.Stopped)
            {
                a.LifecycleState = Activity.State.Started;
                a.PerformStart();
            }
            if (a.LifecycleState != Activity.State.Resumed && !a.IsFinishing)
            {
                a.LifecycleState = Activity.State.Resumed;
                a.PerformResume();
            }
        }

        internal static void Finish(Activity activity)
        {
            H.Post(() => DoFinish(activity));
        }

        private static void DoFinish(Activity activity)
        {
            if (!stack.Contains(activity)) return;
            var wasTop = Top == activity;
            if (activity.LifecycleState == Activity.State.Resumed) Pause(activity);
            stack.Remove(activity);
            if (activity.ResultTo != null && stack.Contains(activity.ResultTo))
                activity.ResultTo.PerformActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
            if (wasTop)
            {
                var next = Top;
                while (next != null && next.IsFinishing)
                {
                    Destroy(next);
                    next = Top;
                }
                if (next != null) Bring(next);
            }
            stack.Add(activity);
            Destroy(activity);
        }

        // The back key: a focusable popup in front dismisses itself, else to the open dialog, else to
        // the activity in front.
        public static void Back()
        {
            var popup = Android.Widget.PopupWindow.Open.LastOrDefault(p => p.IsShowing);
            if (popup != null && popup.Focusable)
            {
                popup.Dismiss();
                return;
            }
            var d = Dialog.Front;
            if (d != null)
            {
                d.OnBackPressed();
                return;
            }
            var top = Top;
            if (top == null) return;
            var down = new Android.Views.KeyEvent(Android.Views.KeyEventActions.Down, Android.Views.Keycode.Back);
            var up = new Android.Views.KeyEvent(Android.Views.KeyEventActions.Up, Android.Views.Keycode.Back);
            top.DispatchKeyEvent(down);
            top.DispatchKeyEvent(up);
        }

        // ---- the options menu, as the action bar shows it ----
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Activity, Android.Views.MenuBuilder> menus =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Activity, Android.Views.MenuBuilder>();

        // The activity's options menu (with its fragments' items), made anew when invalidated;
        // null when the activity shows none.
        public static Android.Views.MenuBuilder OptionsMenu(Activity a)
        {
            if (!a.OptionsMenuInvalid && menus.TryGetValue(a, out var cached)) return cached;
            a.OptionsMenuInvalid = false;
            var menu = new Android.Views.MenuBuilder();
            var show = a.OnCreateOptionsMenu(menu);
            if (a is AndroidX.Fragment.App.FragmentActivity fa)
                foreach (var f in fa.SupportFragmentManager.Fragments)
                    if (f.HasOptionsMenu) f.OnCreateOptionsMenu(menu, a.MenuInflater);
            if (!show) menu = null;
            menus.AddOrUpdate(a, menu);
            return menu;
        }

        // A press of a menu item: the activity first, then its fragments.
        public static bool SelectMenuItem(Activity a, Android.Views.IMenuItem item)
        {
            if (a.OnOptionsItemSelected(item)) return true;
            if (a is AndroidX.Fragment.App.FragmentActivity fa)
                foreach (var f in fa.SupportFragmentManager.Fragments)
                    if (f.HasOptionsMenu && f.OnOptionsItemSelected(item)) return true;
            return false;
        }

        // The push service stand-in puts its delivery here (the host's "push" line).
        public static Action<IDictionary<string, string>> PushService { get; set; }

        // ---- broadcasts ----
        internal static void RegisterReceiver(BroadcastReceiver r, IntentFilter f)
        {
            lock (receivers) receivers.Add((r, f));
        }

        // Delivers a broadcast on the UI thread: to the receiver class it names, or to the
        // registered receivers and the app's receivers whose filters match.
        public static void SendBroadcast(Context from, Intent intent)
        {
            var copy = new Intent(intent);
            H.Post(() =>
            {
                var context = Application.Context;
                if (copy.Component != null)
                {
                    if (typeof(BroadcastReceiver).IsAssignableFrom(copy.Component))
                        ((BroadcastReceiver)Activator.CreateInstance(copy.Component, true)).OnReceive(context, copy);
                    return;
                }
                List<(BroadcastReceiver Receiver, IntentFilter Filter)> now;
                lock (receivers) now = receivers.ToList();
                foreach (var (r, f) in now)
                    if (f.HasAction(copy.Action)) r.OnReceive(context, copy);
                foreach (var t in Types)
                {
                    if (!t.IsSubclassOf(typeof(BroadcastReceiver)) || t.IsAbstract || t.GetCustomAttribute<BroadcastReceiverAttribute>() == null) continue;
                    if (t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, copy, false)))
                        ((BroadcastReceiver)Activator.CreateInstance(t, true)).OnReceive(context, copy);
                }
            });
        }

        // Another app's activity in front of the app's own (a browser, a mail app, a chooser): it
        // shows what the intent hands it, an extra a line (a list of texts joined, a content URI
        // with the file it names, a wrapped intent with its extras); back returns to the app with
        // no result.
        internal sealed class OutsideActivity : Activity
        {
            protected override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                Title = "Outside the app: " + Intent;
                var lines = new Android.Widget.LinearLayout(this) { Orientation = Android.Widget.Orientation.Vertical };
                Extras(lines, Intent, "");
                SetContentView(lines);
            }

            private void Extras(Android.Widget.LinearLayout lines, Intent intent, string indent)
            {
                var extras = intent.Extras;
                if (extras == null) return;
                foreach (var key in extras.Keys)
                {
                    var value = extras.Get(key);
                    var text = value switch
                    {
                        string[] texts => string.Join(", ", texts),
                        Android.Net.Uri uri when ContentResolver.FileOf(uri) is string file => uri + " (file " + file + ")",
                        _ => value?.ToString().Replace("\r\n", "\n"),
                    };
                    lines.AddView(new Android.Widget.TextView(this) { Text = indent + key + ": " + text });
                    if (value is Intent inner) Extras(lines, inner, indent + "  ");
                }
            }
        }
    }
}
