/*
 * Shows a background task's progress in a modal horizontal ProgressDialog and runs its completion
 * callback on the Android main thread. Start, ProgressUpdated, Finish and TaskInvoke may be called
 * from any thread, and each reposts itself through a main-looper Handler when
 * DrabelioApplication.InvokeRequired is true. The dialog and a screen wake lock are created lazily
 * on the first update with a non-empty title or subtitle. Both are released when the monitored
 * task finishes. Finish calls are queued under a lock and drained one per FinishClient run in
 * arrival order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Common;
using Lanlavo.Locale;

namespace UI
{
    public class ProgressMonitor : IProgress
    {
        private delegate void InvokeDelegate();

        /// <summary>
        /// The task currently displayed; ReallyFinish sets it to null once that task's own finish
        /// call has run.
        /// </summary>
        private TaskInstance task;

        public bool Active { get; private set; }

        private ProgressDialog Progress;

        public string Title { get { return task.Title; } }
        public string Subtitle { get { return task.Subtitle + task.Suffix; } }
        /// <summary>
        /// Negative task values show as 0, e.g. -1 gives 0.
        /// </summary>
        public int Value { get { return Math.Max(task.Value, 0); } }
        public int Range { get { return task.Range; } }

        /// <summary>
        /// Shared between worker threads that add entries in Finish and the main thread that
        /// removes them in FinishClient, so every access holds its lock.
        /// </summary>
        private List<FinishCall> FinishFuncQueue = new List<FinishCall>();

        class FinishCall
        {
            public TaskFinished func;
            public TaskInstance task;
        }

        public ProgressMonitor()
        {
        }

        public void Invoke(Action action)
        {
            // Creates a new Handler bound to the main looper on each call; the action runs later
            // on the UI thread, not before Invoke returns.
            using var handler = new Handler(Looper.MainLooper);
            handler.Post(action);
        }

        public void Start(TaskInstance task)
        {
            this.task = task;
            StartClient();
        }

        /// <summary>
        /// Acquired together with the dialog in CreateProgress and released in ReallyFinish, which
        /// keeps the screen bright while the dialog is up.
        /// </summary>
        PowerManager.WakeLock ScreenLock;

        private void StartClient()
        {
            if (DrabelioApplication.InvokeRequired)
            {
                Invoke(StartClient);
                return;
            }

            Active = true;

            UpdateProgress();
        }

        private void CreateProgress()
        {
            try
            {
                Progress = new ProgressDialog(DrabelioActivity.CurrentActivity);
                Progress.SetProgressStyle(ProgressDialogStyle.Horizontal);
                // Back and outside touches do not close the dialog; the Cancel button is its only
                // cancel path, and it forwards to task.Cancel.
                Progress.SetCancelable(false);
                Progress.SetTitle(" ");
                Progress.SetMessage(" ");
                Progress.Progress = 0;
                // Initial values that hold until UpdateProgress copies in the task's title,
                // subtitle, value and range.
                Progress.Max = 1;

                Progress.SetButton(Res.ButtonCancel, delegate (object s, DialogClickEventArgs e) { Cancel(); });

                Progress.Show();

                // screen lock
                var powerManager = (PowerManager)DrabelioActivity.CurrentActivity.GetSystemService(Context.PowerService);
                ScreenLock = powerManager.NewWakeLock(WakeLockFlags.ScreenBright | WakeLockFlags.OnAfterRelease, "");

                ScreenLock.Acquire();

                var titleView = Progress.FindViewById(Android.Resource.Id.Message);
                if (titleView != null && titleView is TextView)
                {
                    ((TextView)titleView).SetSingleLine(true);
                }
            }
            catch (Exception e)
            {
                // On failure Progress stays null, so the next UpdateProgress tries again to create
                // the dialog.
                Progress = null;
                Console.WriteLine("**** Error creating ProgressDialog");
                Console.WriteLine(e.GetMessage());
            }

        }

        private void UpdateProgress()
        {
            if (!Active) return;
            // No dialog is created or updated while both texts are empty.
            if (string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(Subtitle))
            {
                return;
            }

            if (Progress == null)
            {
                CreateProgress();
            }

            if (Progress != null)
            {
                Progress.SetTitle(Title);
                Progress.SetMessage(Subtitle);
                Progress.Progress = Value;
                Progress.Max = Range;
            }
        }

        public void Finish(TaskInstance task, TaskFinished finish_func)
        {
            lock (FinishFuncQueue)
            {
                FinishFuncQueue.Add(new FinishCall { func = finish_func, task = task });
            }
            // Each Finish adds one entry and triggers one FinishClient run, which removes one
            // entry, so entries and drains stay paired.
            FinishClient();
        }

        private void FinishClient()
        {
            if (DrabelioApplication.InvokeRequired)
            {
                Invoke(FinishClient);
                return;
            }

            try
            {
                FinishCall call = null;

                lock (FinishFuncQueue)
                {
                    if (FinishFuncQueue.Count() > 0)
                    {
                        call = FinishFuncQueue[0];
                        FinishFuncQueue.RemoveAt(0);
                    }
                }

                // For an asynchronous task that failed, the exception is shown first and the
                // finish work runs from the message box callback; otherwise it runs at once.
                if (call != null && !call.task.Sync && call.task.BackgroundException != null)
                {
                    MessageBox.Show(call.task.BackgroundException, call.task.ExceptionSuffix,
                        () => ReallyFinish(call));
                }
                else
                {
                    ReallyFinish(call);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ProgressMonitor.FinishClient: " + e.GetMessage());
            }

        }

        private void ReallyFinish(FinishCall call)
        {
            MessageBox.Catch(delegate ()
            {
                // Only a finish for the task being displayed tears down the dialog and the wake
                // lock; a finish for any other task just runs its callback.
                if (call.task == task)
                {
                    Active = false;
                    if (Progress != null)
                    {
                        Progress.Dismiss();
                        Progress = null;
                    }

                    if (ScreenLock != null)
                    {
                        ScreenLock.Release();
                        ScreenLock = null;
                    }
                }

                if (call != null && call.func != null)
                {
                    // The callback runs after the dialog is dismissed, so it can open new UI.
                    call.func(call.task);
                }

                if (call.task == task)
                {
                    task = null;
                }

                call.task = null;
            });
        }

        public void ProgressUpdated()
        {
            if (DrabelioApplication.InvokeRequired)
            {
                Invoke(ProgressUpdated);
                return;
            }

            UpdateProgress();

            if (task != null)
            {
                // Shows each string currently in task.Messages as a separate message box.
                foreach (string msg in task.Messages)
                {
                    MessageBox.Show(Res.DlgBackgroundMessage, msg);
                }
            }
        }

        public void TaskInvoke(Delegate function, params object[] args)
        {
            if (DrabelioApplication.InvokeRequired)
            {
                Invoke(delegate () { TaskInvoke(function, args); });
                return;
            }
            // Runs on the main thread, passing args positionally to the delegate.
            function.DynamicInvoke(args);
        }

        public void DoModal()
        {
            // Always throws, so this monitor supports only non-blocking use.
            throw new Exception("Modal action not supported");
        }

        public void Cancel()
        {
            // Does nothing when no task is being monitored.
            if (task != null)
            {
                task.Cancel();
            }
        }
    }
}
