/*
 * Runs background work one top-level task at a time, with nested calls and a queue. A call from
 * the UI thread, or with no active task, creates a TaskInstance that is started, queued or
 * rejected. A call from another thread while a task is active runs inline as a nested call, with
 * the progress display saved and restored around it. Run blocks the UI thread in the reporter's
 * modal loop until the worker ends. Finish, called from the background thread, moves the task to
 * finishing, and StartNext, on the UI thread, clears it and starts the next queued task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanlavo.Locale;

namespace Common
{
    public class TaskManager
    {
        public Thread UIThread { get; private set; }
        /// <summary>
        /// The UI thread is whichever thread constructed the manager.
        /// </summary>
        public bool IsUIThread { get { return UIThread == Thread.CurrentThread; } }
        public bool IsActive { get { return active != null; } }
        public bool IsFinishing { get { return finishing != null; } }
        /// <summary>
        /// Set by the constructor, so the most recently created manager is the one reachable here.
        /// </summary>
        public static TaskManager Instance { get; private set; }

        private IProgress reporter;
        private Stack<TaskInstance> stack = new Stack<TaskInstance>();
        private TaskInstance active;
        private TaskInstance finishing;
        private const int WaitLimit = 100;
        private const int WaitTick = 1;
        private List<TaskInstance> queued_tasks = new List<TaskInstance>();

        public TaskManager(IProgress reporter)
        {
            this.reporter = reporter;
            this.UIThread = Thread.CurrentThread;
            Instance = this;
        }

        /// <summary>
        /// Refuses, with a message box, when the UI thread asks while a task is active or while a
        /// GPS modal is open. A background thread gets true even while a task runs.
        /// </summary>
        public bool Check()
        {
            if ((IsActive && IsUIThread) || UI.GPS.Instance.ModalActive)
            {
                UI.MessageBox.Show(Res.DlgBackgroundTaskRunning, Res.DlgBackgroundTaskRunningMsg);
                return false;
            }
            return true;
        }

        public void CheckEx()
        {
            if ((IsActive && IsUIThread) || UI.GPS.Instance.ModalActive)
            {
                throw new Exception(Res.DlgBackgroundTaskRunning, new Exception(Res.DlgBackgroundTaskRunningMsg));
            }
        }

        public void Wait()
        {
            int i = 0;
            while (IsActive && IsUIThread && i < WaitLimit)
            {
                Thread.Yield();
                ++i;
            }
            if (i > 0) Console.WriteLine("*** Waited for background thread to finish " + i);
        }

        public TaskInstance Start(TaskFunction function, TaskFinished finished, bool allow_queue, IProgress monitor = null)
        {
            // Only a non-UI thread calling while a task is active takes the inline branch; every
            // other caller gets a new top-level task.
            if (IsUIThread || active == null)
            {
                // The lock keeps this decision consistent with Finish and StartNext, which change
                // active, finishing and the queue.
                lock (this)
                {
                    TaskInstance t = new TaskInstance(this, monitor??reporter, false, function, finished);
                    // Three cases. While a task is active, the new one is queued if allow_queue is
                    // set and otherwise throws. While a finished task still awaits StartNext, it
                    // is queued whatever allow_queue says. Otherwise it starts at once. For
                    // example, with A running, Start(B, …, true) queues B, and the StartNext that
                    // follows A's Finish starts B.
                    if (IsActive)
                    {
                        if (!allow_queue)
                        {
                            throw (new InvalidOperationException(Res.DlgBackgroundTaskRunning, new Exception(Res.DlgBackgroundTaskRunningMsg)));
                        }
                        queued_tasks.Add(t);
                    }
                    else if (IsFinishing)
                    {
                        queued_tasks.Add(t);
                    }
                    else
                    {
                        active = t;
                        try
                        {
                            t.Start();
                        }
                        catch (Exception e)
                        {
                            // Clearing active on a failed start keeps the manager from looking
                            // busy forever.
                            active = null;
                            throw e;
                        }
                    }
                    return t;
                }
            }
            else // Run "nested" function call in current background task - called from the background thread
            {
                stack.Push(active.SaveProgress());          // Save progress bar status

                try
                {
                    // The nested function runs on the calling thread, gets the outer task as its
                    // TaskInstance, and overwrites that task's Result.
                    active.Result = function(active);       // Run task
                    active.Success = true;
                }
                finally
                {
                    // Runs from finally, so the finished callback is handed to the progress
                    // reporter even when the function throws.
                    if (finished != null) (monitor??reporter).Finish(active, finished); // Recall "Finish" method
                    active.RestoreProgress(stack.Pop());    // Restore progress bar status
                }
            }
            // A nested call returns the outer task, not a new one.
            return active;
        }

        public TaskInstance Start(TaskFunction function, TaskFinished finished)                                 { return Start(function, finished, false, null); }
        public TaskInstance Start(TaskFunction function)                                                        { return Start(function, null, false, null); }
        public TaskInstance StartProc(TaskProcedure procedure, TaskFinished finished, bool allow_queue)
        {
            // The procedure is wrapped so that it leaves a null Result.
            return Start((t)=> { procedure(t); return null; }, finished, allow_queue, null);
        }
        public TaskInstance StartProc(TaskProcedure procedure, TaskFinished finished)
        {
            return Start((t) => { procedure(t); return null; }, finished, false, null);
        }
        public TaskInstance StartProc(TaskProcedure procedure)
        {
            return Start((t) => { procedure(t); return null; }, null, false, null);
        }

        public TaskInstance Start<T>(TypedTaskFunction<T> function, TypedTaskFinished<T> finished, bool allow_queue, IProgress monitor = null)
        {
            if (IsUIThread || active == null)
            {
                lock (this)
                {
                    // The typed delegates are wrapped into untyped ones, and TypedStartFinish
                    // casts Result back to T, so Result must hold a T or be null for a reference
                    // type.
                    TaskInstance t = new TaskInstance(this, monitor??reporter, false, (o)=>TypedStartFunction(o, function), (o)=>TypedStartFinish(o, finished));
                    if (IsActive)
                    {
                        if (!allow_queue)
                        {
                            throw (new InvalidOperationException(Res.DlgBackgroundTaskRunning, new Exception(Res.DlgBackgroundTaskRunningMsg)));
                        }
                        queued_tasks.Add(t);
                    }
                    else if (IsFinishing)
                    {
                        queued_tasks.Add(t);
                    }
                    else
                    {
                        active = t;
                        try
                        {
                            t.Start();
                        }
                        catch (Exception e)
                        {
                            active = null;
                            throw e;
                        }
                    }
                    return t;
                }
            }
            else // Run "nested" function call in current background task - called from the background thread
            {
                stack.Push(active.SaveProgress());          // Save progress bar status

                try
                {
                    active.Result = function(active);       // Run task
                    active.Success = true;
                }
                finally
                {
                    // The callback runs later on the UI thread: it takes this task and its result as they are now.
                    TaskInstance task = active;
                    object result = task.Result;
                    if (finished != null) (monitor??reporter).Finish(task, (o) => finished(task, (T)result));    // Recall "Finish" method
                    active.RestoreProgress(stack.Pop());    // Restore progress bar status
                }
            }
            return active;
        }

        public TaskInstance Start<T>(TypedTaskFunction<T> function, TypedTaskFinished<T> finished) { return Start<T>(function, finished, false, null); } 

        private T TypedStartFunction<T>(TaskInstance task, TypedTaskFunction<T> function) { return function(task); }
        private void TypedStartFinish<T>(TaskInstance task, TypedTaskFinished<T> finished){ finished(task, (T)task.Result); }

        /// <summary>
        /// Blocking form of Start. From the UI thread it throws if any task is active or finishing,
        /// otherwise it starts the task, runs reporter.DoModal, joins the worker, and rethrows any
        /// exception raised in the background. A result that is neither null nor a T throws:
        /// Run&lt;string&gt; over a function returning 42 gives "Can't convert System.Int32 to
        /// System.String".
        /// </summary>
        public T Run<T>(TaskFunction function)
        {
            T res = default(T);

            if (IsUIThread)
            {
                TaskInstance t;
                lock (this)
                {
                    if (IsActive || IsFinishing)
                    {
                        throw (new InvalidOperationException(Res.DlgBackgroundTaskRunning, new Exception(Res.DlgBackgroundTaskRunningMsg)));
                    }
                    t = new TaskInstance(this, reporter, true, function, null);
                    active = t;
                }
                try
                {
                    t.Start();
                    reporter.DoModal();
                    t.Worker.Join();
                }
                catch (Exception e)
                {
                    // Clearing active on a failed start or join keeps the manager from looking
                    // busy forever.
                    active = null;
                    throw e;
                }
                if (t.BackgroundException != null)
                {
                    throw t.BackgroundException;
                }
                else if (t.Result == null || t.Result is T)
                {
                    res = (T)t.Result;
                }
                else
                {
                    throw new InvalidCastException(string.Format("Can't convert {0} to {1}", t.Result.GetType(), typeof(T)));
                }
            }
            else // Run "nested" function call in current background task - called from the background thread
            {
                stack.Push(active.SaveProgress());          // Save progress bar status

                // A nested Run calls the function directly on the calling thread, with no finished
                // callback and no modal loop.
                object o = function(active);                // Run function
                active.Success = true;

                active.RestoreProgress(stack.Pop());        // Restore progress bar status
                
                if (o == null || o is T)
                {
                    res = (T)o;
                }
                else
                {
                    throw new InvalidCastException(string.Format("Can't convert {0} to {1}", o.GetType(), typeof(T)));
                }
            }
            return res;
        }

        public object Run(TaskFunction function)
        {
            return Run<object>(function);
        }

        /// <summary>
        /// The finished task moves to finishing and the nested-progress stack is emptied. If the
        /// task was cancelled or failed, every queued task is dropped and the count is attached to
        /// it, for example "(Cancelled 2 queued tasks)". Otherwise the queue waits for StartNext.
        /// </summary>
        public void Finish(TaskInstance task) // called by background thread when completed
        {
            lock (this)
            {
                if (task != active)
                {
                    Console.WriteLine("Unexpected task exited");
                }
                bool abort = (active.Cancelled || (active.BackgroundException != null));
                finishing = active;
                active = null;
                stack.Clear();

                if (queued_tasks.Count > 0)
                {
                    if (abort)
                    {
                        int n = queued_tasks.Count;
                        task.ExceptionSuffix = new Exception("(Cancelled " + n + " queued task" + (n > 1 ? "s" : "") + ")");
                        queued_tasks.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Queued tasks start in FIFO order through reporter.Invoke. Until this runs, finishing is
        /// set and new Start calls are queued rather than started.
        /// </summary>
        public void StartNext() // called by UI thread after "Finish" is called
        {
            reporter.Invoke(() =>
            {
                lock (this)
                {
                    finishing = null;
                    if (queued_tasks.Count > 0)
                    {
                        active = queued_tasks[0];
                        queued_tasks.RemoveAt(0);
                        active.Start();
                    }
                }
            });
        }

        public void Cancel()
        {
            // Reading active once into a local means a concurrent Finish that clears it can't
            // leave a null between the check and the call.
            TaskInstance task = this.active;
            if (task != null) task.Cancel();
        }

    }
}
