/*
 * Keeps one repeating wakeup alarm that broadcasts to this receiver, and passes each broadcast to
 * the application's update handler unless it comes too early. The static fields hold the pending
 * intent so that CancelAlarm can remove the alarm from the last SetAlarm call. SetAlarm cancels
 * first, so only one alarm is pending at a time.
 */
using System;
using Android.Content;
using Android.App;
using Android.Net;
using Android.Util;
using Android.OS;

namespace UI
{
	[BroadcastReceiver]
    public class UpdateTimer : BroadcastReceiver
    {
        private static Intent TimerIntent = null;
        private static PendingIntent TimerPendingIntent = null;
		private static long WaitUntil;
		
		public UpdateTimer()
		{
		}

		public override void OnReceive(Context context, Intent intent)
        {
			Console.WriteLine("UpdateTimer: OnReceive at " + DateTime.Now.ToString("G"));
			long uptime = SystemClock.ElapsedRealtime();
			// WaitUntil is set once per SetAlarm call, so this only drops broadcasts that arrive
			// less than half an interval after scheduling.
			if (WaitUntil <= uptime)
			{
				DrabelioApplication.Instance.OnUpdateTimer();
			}
        }

        public static void CancelAlarm(Context context)
        {
            if (TimerPendingIntent != null)
            {
                AlarmManager am = (AlarmManager) context.GetSystemService(Context.AlarmService);
                am.Cancel(TimerPendingIntent);
                // Clearing the fields makes a second CancelAlarm call do nothing.
                TimerPendingIntent = null;
                TimerIntent = null;
            }
        }

        public static void SetAlarm(Context context, int time) // time in minutes
        {
            CancelAlarm(context);

			long uptime1 = SystemClock.ElapsedRealtime();
			// For time 15 this gives 900000 ms, so the first alarm is due at now+900000 and
			// WaitUntil is now+450000.
			int interval = time * 60 * 1000;
			long uptime2 = uptime1 + interval;

			WaitUntil = uptime1 + interval / 2;

			AlarmManager alarm = (AlarmManager)context.GetSystemService(Context.AlarmService);

            TimerIntent = new Intent(context, typeof (UpdateTimer));
            TimerPendingIntent = PendingIntent.GetBroadcast(context, 0, TimerIntent, PendingIntentFlags.Immutable);

			// ElapsedRealtimeWakeup counts time since boot, which matches
			// SystemClock.ElapsedRealtime, and wakes the device.
			alarm.SetInexactRepeating(AlarmType.ElapsedRealtimeWakeup, uptime2, interval, TimerPendingIntent);
		}
	}
}
