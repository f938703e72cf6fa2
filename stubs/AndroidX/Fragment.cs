// Stand-in for AndroidX.Fragment.App: FragmentActivity (whose lifecycle carries its fragments along),
// Fragment, FragmentManager and FragmentTransaction, run by the shared fragment machinery.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity
    {
        public FragmentActivity() { }

        private FragmentManager supportFragmentManager;
        public FragmentManager SupportFragmentManager => supportFragmentManager ??= new FragmentManager(this);

        protected override void OnStart() { base.OnStart(); SupportFragmentManager.Core.Dispatch(); }
        protected override void OnPostResume() { base.OnPostResume(); SupportFragmentManager.Core.Dispatch(); }
        protected override void OnPause() { base.OnPause(); SupportFragmentManager.Core.Dispatch(); }
        protected override void OnStop() { base.OnStop(); SupportFragmentManager.Core.Dispatch(); }
        protected override void OnDestroy() { base.OnDestroy(); SupportFragmentManager.Core.DispatchDestroy(); }
    }

    public partial class Fragment : IFragmentPeer
    {
        public Fragment() { }

        public FragmentActivity Activity { get; private set; }
        public View View { get; private set; }
        public bool HasOptionsMenu { get; set; }

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroy() { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnContextItemSelected(IMenuItem item) => false;

        void IFragmentPeer.Attach(Activity activity) { Activity = (FragmentActivity)activity; }
        void IFragmentPeer.SetView(View view) { View = view; }
    }

    public partial class FragmentManager
    {
        internal readonly FragmentCore Core;
        internal FragmentManager(FragmentActivity activity) { Core = new FragmentCore(activity); }

        // The fragments added, in the order they were added.
        public System.Collections.Generic.IEnumerable<Fragment> Fragments
        {
            get { foreach (var f in Core.Added) if (f is Fragment x) yield return x; }
        }

        public FragmentTransaction BeginTransaction() => new BackStackRecord(Core);
        public int BackStackEntryCount => Core.BackStack.Count;
        public void PopBackStack() => Core.PopBackStack();
    }

    public abstract partial class FragmentTransaction
    {
        internal readonly FragmentCore.Record Record = new FragmentCore.Record();

        private FragmentTransaction Op(FragmentCore.OpKind kind, int containerId, Fragment f)
        {
            Record.Ops.Add(new FragmentCore.Op { Kind = kind, ContainerId = containerId, Fragment = f });
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(FragmentCore.OpKind.Add, containerViewId, fragment);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op(FragmentCore.OpKind.Replace, containerViewId, fragment);
        public FragmentTransaction Remove(Fragment fragment) => Op(FragmentCore.OpKind.Remove, 0, fragment);
        public FragmentTransaction AddToBackStack(string name) { Record.AddToBackStack = true; Record.Name = name; return this; }
        public abstract int Commit();
        // No state is saved, so there is no state to lose.
        public int CommitAllowingStateLoss() => Commit();
    }

    internal sealed class BackStackRecord : FragmentTransaction
    {
        private readonly FragmentCore core;
        public BackStackRecord(FragmentCore core) { this.core = core; }
        /// <summary>
        /// Always returns 0, while AndroidX returns the back stack entry's identifier after
        /// AddToBackStack and a negative number otherwise. AndroidX also throws when Commit is
        /// called a second time on one transaction, but this stub has no such check and hands the
        /// same record to core again.
        /// </summary>
        public override int Commit() { core.Commit(Record); return 0; }
    }
}
