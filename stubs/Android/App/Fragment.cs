// Stand-in for the framework's fragments (Android.App Fragment, FragmentManager, FragmentTransaction),
// run by the shared fragment machinery (FragmentCore).
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Fragment : Java.Lang.Object, IFragmentPeer
    {
        public Fragment() { }

        public Activity Activity { get; private set; }
        public View View { get; private set; }
        // The manager of the activity the fragment is added to; null when it is not added.
        public FragmentManager FragmentManager => Activity?.FragmentManager;

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroy() { }

        void IFragmentPeer.Attach(Activity activity) { Activity = activity; }
        void IFragmentPeer.SetView(View view) { View = view; }
    }

    public partial class FragmentManager : Java.Lang.Object
    {
        internal readonly FragmentCore Core;
        internal FragmentManager(Activity activity) { Core = new FragmentCore(activity); }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(Core);
        public int BackStackEntryCount => Core.BackStack.Count;
        public IBackStackEntry GetBackStackEntryAt(int index) => new BackStackEntry(Core.BackStack[index]);
        public void PopBackStack() => Core.PopBackStack();

        public partial interface IBackStackEntry : Android.Runtime.IJavaObject
        {
            string Name { get; }
        }

        private sealed class BackStackEntry : Java.Lang.Object, IBackStackEntry
        {
            private readonly FragmentCore.Record record;
            public BackStackEntry(FragmentCore.Record record) { this.record = record; }
            public string Name => record.Name;
        }
    }

    public partial class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentCore core;
        private readonly FragmentCore.Record record = new FragmentCore.Record();
        internal FragmentTransaction(FragmentCore core) { this.core = core; }

        private FragmentTransaction Op(FragmentCore.OpKind kind, int containerId, Fragment f)
        {
            record.Ops.Add(new FragmentCore.Op { Kind = kind, ContainerId = containerId, Fragment = f });
            return this;
        }

        public bool IsEmpty => record.Ops.Count == 0;
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(FragmentCore.OpKind.Add, containerViewId, fragment);
        // No caller looks a fragment up by its tag, so the tag is not kept.
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Add(containerViewId, fragment);
        public FragmentTransaction Show(Fragment fragment) => Op(FragmentCore.OpKind.Show, 0, fragment);
        public FragmentTransaction Remove(Fragment fragment) => Op(FragmentCore.OpKind.Remove, 0, fragment);
        public FragmentTransaction AddToBackStack(string name) { record.AddToBackStack = true; record.Name = name; return this; }
        /// <summary>
        /// Always returns 0 here, while Android returns the back stack entry's identifier after
        /// AddToBackStack and a negative number otherwise; a second Commit of the same transaction
        /// is not rejected here, whereas Android throws IllegalStateException.
        /// </summary>
        public int Commit() { core.Commit(record); return 0; }
        // No state is saved, so there is no state to lose.
        public int CommitAllowingStateLoss() => Commit();
    }
}
