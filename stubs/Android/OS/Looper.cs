// Stand-in for Android.OS Looper, Handler and Message: the UI thread's message queue. The host
// owns the UI thread; it (and tests) run the queued messages with RunUntilIdle.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public sealed partial class Looper
    {
        private static Looper main;
        private static readonly object mainGate = new object();

        private readonly object gate = new object();
        private readonly List<Entry> queue = new List<Entry>();
        private long sequence;

        private sealed class Entry
        {
            public long When;
            public long Order;
            public Handler Target;
            public Message Message;
            public Action Action;
        }

        private Looper(System.Threading.Thread thread) { Thread = thread; }

        // The thread that runs this looper's messages.
        public System.Threading.Thread Thread { get; private set; }

        public static Looper MainLooper
        {
            get
            {
                lock (mainGate) return main ??= new Looper(System.Threading.Thread.CurrentThread);
            }
        }

        // Makes the calling thread the UI thread (the host calls this first).
        public static void PrepareMainLooper()
        {
            MainLooper.Thread = System.Threading.Thread.CurrentThread;
        }

        public bool IsCurrentThread => Thread == System.Threading.Thread.CurrentThread;

        internal void Enqueue(Handler target, Message message, Action action, long delayMillis)
        {
            lock (gate)
            {
                var e = new Entry { When = SystemClock.UptimeMillis() + System.Math.Max(0, delayMillis), Order = sequence++, Target = target, Message = message, Action = action };
                var i = queue.Count;
                while (i > 0 && queue[i - 1].When > e.When) i--;
                queue.Insert(i, e);
                Monitor.PulseAll(gate);
            }
        }

        internal void Remove(Handler target, Action action, int? what)
        {
            lock (gate)
            {
                queue.RemoveAll(e => e.Target == target
                    && (action == null || e.Action == action)
                    && (what == null || (e.Message != null && e.Message.What == what)));
            }
        }

        // Milliseconds until the next queued message is due (0 if one is due now), or -1 if the
        // queue is empty.
        public long NextDueIn
        {
            get
            {
                lock (gate)
                {
                    if (queue.Count == 0) return -1;
                    return System.Math.Max(0, queue[0].When - SystemClock.UptimeMillis());
                }
            }
        }

        // Runs one message that is due; false if none is due.
        public bool RunOne()
        {
            Entry e;
            lock (gate)
            {
                if (queue.Count == 0 || queue[0].When > SystemClock.UptimeMillis()) return false;
                e = queue[0];
                queue.RemoveAt(0);
            }
            if (e.Action != null) e.Action();
            else e.Target?.HandleMessage(e.Message);
            return true;
        }

        // Runs the due messages until none is due; then waits for messages that come due within
        // settleMillis (a delayed post, a reply from a background thread) and runs them too.
        // Returns the number of messages run. An exception from a message goes to onError, or
        // is thrown when onError is null.
        public int RunUntilIdle(int settleMillis = 0, Func<bool> busy = null, Action<Exception> onError = null)
        {
            var count = 0;
            var deadline = SystemClock.UptimeMillis() + settleMillis;
            while (true)
            {
                bool ran;
                try
                {
                    ran = RunOne();
                }
                catch (Exception ex) when (onError != null)
                {
                    onError(ex);
                    ran = true;
                }
                if (ran)
                {
                    count++;
                    deadline = SystemClock.UptimeMillis() + settleMillis;
                    continue;
                }
                var now = SystemClock.UptimeMillis();
                var isBusy = busy != null && busy();
                if (!isBusy && now >= deadline) return count;
                var wait = isBusy ? 20 : deadline - now;
                var next = NextDueIn;
                if (next >= 0 && next < wait) wait = next;
                lock (gate)
                {
                    if (queue.Count == 0 || queue[0].When > SystemClock.UptimeMillis())
                        Monitor.Wait(gate, (int)System.Math.Max(1, System.Math.Min(wait, 50)));
                }
            }
        }
    }

    public partial class Handler
    {
        public Handler() : this(Looper.MainLooper) { }
        public Handler(Looper looper) { Looper = looper ?? Looper.MainLooper; }

        public Looper Looper { get; }

        public virtual void HandleMessage(Message msg) { }

        public bool Post(Action action) { Looper.Enqueue(this, null, action, 0); return true; }
        public bool PostDelayed(Action action, long delayMillis) { Looper.Enqueue(this, null, action, delayMillis); return true; }
        public void RemoveCallbacks(Action action) { Looper.Remove(this, action, null); }

        public bool SendMessage(Message msg) { msg.Target = this; Looper.Enqueue(this, msg, null, 0); return true; }

        public Message ObtainMessage(int what) => new Message { Target = this, What = what };
        public Message ObtainMessage(int what, int arg1, int arg2) => new Message { Target = this, What = what, Arg1 = arg1, Arg2 = arg2 };
        public Message ObtainMessage(int what, int arg1, int arg2, Java.Lang.Object obj) => new Message { Target = this, What = what, Arg1 = arg1, Arg2 = arg2, Obj = obj };
    }

    public sealed partial class Message : Java.Lang.Object
    {
        private Bundle data;
        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Handler Target { get; set; }
        public Bundle Data { get => data ??= new Bundle(); set => data = value; }

        public void SendToTarget() => Target.SendMessage(this);
    }
}
