// The fragment machinery shared by the framework's fragments (Android.App.Fragment) and AndroidX's:
// a manager per activity keeps the added fragments with their containers and a back stack of
// committed transactions; each fragment follows its activity's lifecycle state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.OS;
using Android.Views;

namespace Android.App
{
    // What the manager needs of a fragment: its lifecycle calls (the fragment's own virtual
    // methods), its view, and its activity (null once it leaves).
    internal interface IFragmentPeer
    {
        View View { get; }
        void Attach(Activity activity);
        void SetView(View view);
        void OnCreate(Bundle savedInstanceState);
        View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState);
        void OnStart();
        void OnResume();
        void OnPause();
        void OnStop();
        void OnDestroy();
    }

    internal sealed class FragmentCore
    {
        public enum State { Initialized, Created, ViewCreated, Started, Resumed }
        public enum OpKind { Add, Replace, Show, Remove }

        public sealed class Op
        {
            public OpKind Kind;
            public int ContainerId;
            public IFragmentPeer Fragment;
            public List<IFragmentPeer> Removed = new List<IFragmentPeer>();
        }

        public sealed class Record
        {
            public readonly List<Op> Ops = new List<Op>();
            public bool AddToBackStack;
            public string Name;
        }

        // What the manager keeps of each fragment it has had.
        private sealed class Slot
        {
            public State State;
            public int ContainerId;
            public bool Hidden;
        }

        private readonly ConditionalWeakTable<IFragmentPeer, Slot> slots = new ConditionalWeakTable<IFragmentPeer, Slot>();
        private readonly Activity activity;
        private readonly List<IFragmentPeer> added = new List<IFragmentPeer>();
        public readonly List<Record> BackStack = new List<Record>();

        public FragmentCore(Activity activity) { this.activity = activity; }

        public IReadOnlyList<IFragmentPeer> Added => added;

        // The state the fragments are brought to: the activity's.
        private State Target
        {
            get
            {
                switch (activity.LifecycleState)
                {
                    case Activity.State.Initialized: return State.Initialized;
                    case Activity.State.Created: return State.ViewCreated;
                    case Activity.State.Started: case Activity.State.Paused: return State.Started;
                    case Activity.State.Resumed: return State.Resumed;
                    case Activity.State.Stopped: return State.ViewCreated;
                    default: return State.Created;
                }
            }
        }

        public void Commit(Record r)
        {
            new Handler(Looper.MainLooper).Post(() => Execute(r));
        }

        public void Execute(Record r)
        {
            foreach (var op in r.Ops)
            {
                switch (op.Kind)
                {
                    case OpKind.Add:
                        AddFragment(op.Fragment, op.ContainerId);
                        break;
                    case OpKind.Replace:
                        op.Removed.Clear();
                        foreach (var f in added.Where(f => slots.GetOrCreateValue(f).ContainerId == op.ContainerId && f != op.Fragment).ToList())
                        {
                            op.Removed.Add(f);
                            RemoveFragment(f, r.AddToBackStack);
                        }
                        AddFragment(op.Fragment, op.ContainerId);
                        break;
                    case OpKind.Show:
                        SetHidden(op.Fragment, false);
                        break;
                    case OpKind.Remove:
                        // Remove always destroys the fragment here, even in a back stack
                        // transaction, and PopNow has no Remove case, so popping never brings it
                        // back; Android keeps the instance and re-adds it on pop.
                        RemoveFragment(op.Fragment, false);
                        break;
                }
            }
            if (r.AddToBackStack) BackStack.Add(r);
            // Other fragments may bring other menu items, so the options menu is made anew.
            activity.InvalidateOptionsMenu();
        }

        // Undoes the last back stack entry; false when there is none.
        public bool PopNow()
        {
            if (BackStack.Count == 0) return false;
            var r = BackStack[BackStack.Count - 1];
            BackStack.RemoveAt(BackStack.Count - 1);
            for (var i = r.Ops.Count - 1; i >= 0; i--)
            {
                var op = r.Ops[i];
                switch (op.Kind)
                {
                    case OpKind.Add:
                        RemoveFragment(op.Fragment, false);
                        break;
                    case OpKind.Replace:
                        RemoveFragment(op.Fragment, false);
                        foreach (var f in op.Removed) AddFragment(f, op.ContainerId);
                        break;
                    case OpKind.Show:
                        SetHidden(op.Fragment, true);
                        break;
                }
            }
            activity.InvalidateOptionsMenu();
            return true;
        }

        public void PopBackStack() => new Handler(Looper.MainLooper).Post(() => PopNow());

        private ViewGroup Container(int id)
        {
            if (id == 0) return null;
            var v = activity.FindViewById(id) as ViewGroup;
            if (v == null) throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + id.ToString("x") + " for fragment");
            return v;
        }

        private void AddFragment(IFragmentPeer f, int containerId)
        {
            // Adding a fragment that is already added does nothing here, unlike Android, which
            // throws IllegalStateException.
            if (added.Contains(f)) return;
            slots.GetOrCreateValue(f).ContainerId = containerId;
            added.Add(f);
            MoveTo(f, Target);
        }

        // A fragment kept on the back stack only loses its view; otherwise it goes altogether.
        private void RemoveFragment(IFragmentPeer f, bool keep)
        {
            if (!added.Remove(f)) return;
            MoveTo(f, keep ? State.Created : State.Initialized);
            if (!keep) f.Attach(null);
        }

        private void SetHidden(IFragmentPeer f, bool hidden)
        {
            slots.GetOrCreateValue(f).Hidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
        }

        // Brings every added fragment to the activity's state.
        public void Dispatch()
        {
            var target = Target;
            foreach (var f in added.ToList()) MoveTo(f, target);
        }

        public void DispatchDestroy()
        {
            foreach (var f in added.ToList())
            {
                MoveTo(f, State.Initialized);
                f.Attach(null);
            }
            added.Clear();
            BackStack.Clear();
        }

        private void MoveTo(IFragmentPeer f, State target)
        {
            var slot = slots.GetOrCreateValue(f);
            while (slot.State < target)
            {
                switch (slot.State)
                {
                    case State.Initialized:
                        f.Attach(activity);
                        // OnCreate always gets null here, as no state is saved or restored;
                        // Android passes the saved state when a fragment is recreated.
                        f.OnCreate(null);
                        slot.State = State.Created;
                        break;
                    case State.Created:
                        var container = Container(slot.ContainerId);
                        var view = f.OnCreateView(LayoutInflater.From(activity), container, null);
                        f.SetView(view);
                        if (view != null && container != null)
                        {
                            (view.Parent as ViewGroup)?.RemoveView(view);
                            container.AddView(view);
                            if (slot.Hidden) view.Visibility = ViewStates.Gone;
                        }
                        slot.State = State.ViewCreated;
                        break;
                    case State.ViewCreated:
                        f.OnStart();
                        slot.State = State.Started;
                        break;
                    case State.Started:
                        f.OnResume();
                        slot.State = State.Resumed;
                        break;
                }
            }
            while (slot.State > target)
            {
                switch (slot.State)
                {
                    case State.Resumed:
                        f.OnPause();
                        slot.State = State.Started;
                        break;
                    case State.Started:
                        f.OnStop();
                        slot.State = State.ViewCreated;
                        break;
                    case State.ViewCreated:
                        // The view is dropped without any OnDestroyView call, which Android makes
                        // at this step.
                        var view = f.View;
                        f.SetView(null);
                        (view?.Parent as ViewGroup)?.RemoveView(view);
                        slot.State = State.Created;
                        break;
                    case State.Created:
                        f.OnDestroy();
                        slot.State = State.Initialized;
                        break;
                }
            }
        }
    }
}
