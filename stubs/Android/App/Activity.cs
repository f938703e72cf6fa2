// Stand-in for Android.App.Activity: an activity of the back stack that ActivityThread runs through
// its lifecycle; its window holds the content view, its action bar the title and tabs.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Activity
    {
        public Activity() { }

        // Where the activity is in its lifecycle.
        public enum State { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }
        public State LifecycleState { get; internal set; } = State.Initialized;

        // The activity that asked for a result, and its request code (-1 for none).
        internal Activity ResultTo;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal bool OptionsMenuInvalid = true;
        private bool called;

        private Intent intent;
        public Intent Intent { get => intent; set => intent = value; }

        public bool IsFinishing { get; internal set; }
        public bool IsTaskRoot => ActivityThread.IsTaskRoot(this);
        public Application Application => (Application)Application.Context;

        private string title;
        public string Title
        {
            get => title ?? Label;
            set => title = value;
        }

        // The label of the activity in the manifest.
        public string Label
        {
            get
            {
                var a = (ActivityAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));
                // Without a label the class name is used here; Android falls back to the
                // application's label.
                return a?.Label ?? GetType().Name;
            }
        }

        private Window window;
        // The window; its top view is the content frame (android:id/content).
        public Window Window
        {
            get
            {
                if (window == null)
                {
                    window = new Window(this);
                    window.DecorView.Id = Android.Resource.Id.Content;
                }
                return window;
            }
        }
        public IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);

        private ActionBar actionBar;
        public ActionBar ActionBar => actionBar ??= new ActionBar(this);

        private FragmentManager fragmentManager;
        public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);

        public MenuInflater MenuInflater => new MenuInflater(this);
        public View CurrentFocus => Window.CurrentFocus;

        public virtual void SetContentView(View view) => Window.SetContentView(view);
        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById(id) as T;

        // ---- lifecycle: each base call marks that the override called it ----
        protected virtual void OnCreate(Bundle savedInstanceState) { called = true; }
        protected virtual void OnStart() { called = true; }
        protected virtual void OnResume() { called = true; }
        protected virtual void OnPostResume() { called = true; }
        protected virtual void OnPause() { called = true; }
        protected virtual void OnStop() { called = true; }
        protected virtual void OnDestroy() { called = true; }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        // The lifecycle calls as the system makes them: an override that does not call its base
        // fails, as on Android.
        internal void PerformCreate(Bundle state) { Run(() => OnCreate(state), "onCreate"); }
        internal void PerformStart() { Run(OnStart, "onStart"); }
        internal void PerformResume() { Run(OnResume, "onResume"); Run(OnPostResume, "onPostResume"); }
        internal void PerformPause() { Run(OnPause, "onPause"); }
        internal void PerformStop() { Run(OnStop, "onStop"); }
        internal void PerformDestroy() { Run(OnDestroy, "onDestroy"); }
        internal void PerformNewIntent(Intent i) { OnNewIntent(i); }
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }

        private void Run(Action step, string name)
        {
            called = false;
            step();
            if (!called) throw new SuperNotCalledException("Activity " + GetType().FullName + " did not call through to super." + name + "()");
        }

        public partial class SuperNotCalledException : Java.Lang.Exception
        {
            public SuperNotCalledException(string message) : base(message) { }
        }

        // ---- starting and finishing ----
        public override void StartActivity(Intent intent) => ActivityThread.StartActivity(this, intent, -1, null);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.StartActivity(this, intent, requestCode, this);

        // The result handed back to the activity that started this one for a result, when it finishes.
        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            ActivityThread.Finish(this);
        }

        /// <summary>
        /// Finishes at once here; Android's base first pops the fragment back stack and finishes
        /// only when nothing was popped.
        /// </summary>
        public virtual void OnBackPressed() => Finish();

        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread) action();
            else new Handler(Looper.MainLooper).Post(action);
        }

        // ---- keys and touches ----
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (e.KeyCode == Keycode.Back && e.Action == KeyEventActions.Up)
            {
                OnBackPressed();
                return true;
            }
            // Only the back key is handled, its up press calling OnBackPressed; other keys reach
            // no view or key callback, unlike Android, which dispatches them to the window's views
            // and then OnKeyDown or OnKeyUp.
            return e.KeyCode == Keycode.Back;
        }

        public virtual bool DispatchTouchEvent(MotionEvent ev) => Window.DecorView.DispatchTouchEvent(ev);

        // ---- options menu ----
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnContextItemSelected(IMenuItem item) => false;
        public virtual void InvalidateOptionsMenu() { OptionsMenuInvalid = true; }

        // ---- permissions: this device grants them all ----
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No dialog is shown: each result is the current CheckSelfPermission answer, posted to
            // the UI thread, whereas Android asks the user about permissions not yet granted.
            var results = new Permission[permissions.Length];
            for (var i = 0; i < results.Length; i++) results[i] = CheckSelfPermission(permissions[i]);
            new Handler(Looper.MainLooper).Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        /// <summary>
        /// Always false here; Android gives true after the user has denied the permission without
        /// choosing not to be asked again.
        /// </summary>
        public virtual bool ShouldShowRequestPermissionRationale(string permission) => false;

        public override string ToString() => GetType().FullName + "@" + GetHashCode().ToString("x");
    }
}
