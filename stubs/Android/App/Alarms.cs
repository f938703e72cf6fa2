// Stand-in for Android.App PendingIntent and AlarmManager: the alarms are kept and fire when they
// are due (the host looks after each line) or when the host lets time pass to them ("alarm").
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000,
        Immutable = 0x4000000, Mutable = 0x2000000,
    }

    public sealed partial class PendingIntent : Java.Lang.Object
    {
        private enum Kind { Activity, Broadcast }

        private readonly Kind kind;
        private readonly int requestCode;
        private readonly Intent intent;

        private PendingIntent(Kind kind, Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // Apps for Android 12 (API 31) and later must say whether the intent may be changed.
            if ((int)Build.VERSION.SdkInt >= 31 && (flags & (PendingIntentFlags.Immutable | PendingIntentFlags.Mutable)) == 0)
                throw new Java.Lang.IllegalArgumentException(Context.Package + ": Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
            this.kind = kind;
            this.requestCode = requestCode;
            this.intent = new Intent(intent);
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(Kind.Activity, context, requestCode, intent, flags);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(Kind.Broadcast, context, requestCode, intent, flags);

        public Intent Intent => new Intent(intent);

        // Two pending intents are the same when they would do the same thing.
        internal bool SameAs(PendingIntent o) =>
            o.kind == kind && o.requestCode == requestCode && o.intent.Component == intent.Component && o.intent.Action == intent.Action;

        public void Send()
        {
            if (kind == Kind.Broadcast) ActivityThread.SendBroadcast(Application.Context, intent);
            else ActivityThread.DeliverFromOutside(intent);
        }
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

    // The device's alarm service.
    public partial class AlarmManager : Java.Lang.Object
    {
        private sealed class Alarm
        {
            public AlarmType Type;
            public long Trigger;
            public long Interval;
            public PendingIntent Operation;
        }

        private readonly List<Alarm> alarms = new List<Alarm>();

        internal AlarmManager() { }

        private static long Now(AlarmType type) =>
            type == AlarmType.ElapsedRealtime || type == AlarmType.ElapsedRealtimeWakeup
                ? SystemClock.ElapsedRealtime()
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + SystemClock.Offset;

        private void Put(Alarm a)
        {
            lock (alarms)
            {
                alarms.RemoveAll(x => x.Operation.SameAs(a.Operation));
                alarms.Add(a);
            }
        }

        public void SetInexactRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) =>
            Put(new Alarm { Type = type, Trigger = triggerAtMillis, Interval = intervalMillis, Operation = operation });

        public void Cancel(PendingIntent operation)
        {
            lock (alarms) alarms.RemoveAll(x => x.Operation.SameAs(operation));
        }

        // The alarms set, as "type at +ms" lines.
        public IList<string> Describe()
        {
            lock (alarms)
                return alarms.Select(a => a.Type + " in " + System.Math.Max(0, a.Trigger - Now(a.Type)) / 1000 + " s" + (a.Interval > 0 ? ", every " + a.Interval / 1000 + " s" : "")).ToList();
        }

        // Fires the alarms that are due; with passTime, first lets the clock run on to the next
        // alarm (as if the device waited for it). Returns how many fired.
        public int FireDue(bool passTime)
        {
            List<Alarm> due;
            lock (alarms)
            {
                if (passTime && alarms.Count > 0)
                {
                    var wait = alarms.Min(a => a.Trigger - Now(a.Type));
                    if (wait > 0) SystemClock.Offset += wait;
                }
                due = alarms.Where(a => a.Trigger <= Now(a.Type)).ToList();
                foreach (var a in due)
                {
                    if (a.Interval > 0)
                        while (a.Trigger <= Now(a.Type)) a.Trigger += a.Interval;
                    else alarms.Remove(a);
                }
            }
            foreach (var a in due) a.Operation.Send();
            return due.Count;
        }
    }
}
