/*
 * Tracks one background task's progress and outcome. Start runs Function on a background thread
 * through BackgroundFunc, which records Result or the exception, tells Manager and Reporter,
 * starts the next task and then drops its references. Progress setters notify the Reporter.
 * SaveProgress and RestoreProgress bracket nested work: while a save is outstanding and
 * ShowNestedProgress is set, titles go to Subtitle and Value and Range are frozen. Cancel sets a
 * flag that CheckForCancel turns into a CancelledException on the worker thread.
 */
using System;
using System.Threading;
using XmlLib;
using Common;
using System.Collections.Generic;

namespace Common
{
    public class TaskInstance
    {
        string _Title;
        string _Subtitle;
        string _Suffix;
        int _Value;
        int _Range = 100;	// variable needed so full getter/setters can be used

        /// <summary>
        /// Number of SaveProgress calls not yet matched by RestoreProgress; nonzero means nested
        /// work is running.
        /// </summary>
        int save_count = 0;

        public TaskManager Manager { get; private set; }
        public IProgress Reporter { get; private set; }

        public string Title 
        { 
            get 
            { 
                return _Title ?? ""; 
            } 
            set 
            {
                // Nested tasks -- special handling of progress
                if (save_count > 0 && ShowNestedProgress)
                {
                    // An inner task's title becomes the outer task's subtitle, so the outer title
                    // stays visible.
                    Subtitle = value;
                }
                else
                {
                    _Title = value;
                    if (Reporter != null)
                    {
                        Reporter.ProgressUpdated();
                    }
                }
            } 
        }

        public string Subtitle
        { 
            get 
            { 
                return _Subtitle ?? ""; 
            } 
            set 
            { 
                // During nested work an empty subtitle is ignored, so an inner Init, which clears
                // Subtitle, does not blank the displayed one; every accepted subtitle also clears
                // the suffix.
                if (!string.IsNullOrEmpty(value) || save_count == 0)
                {
                    _Subtitle = value; 
                    _Suffix = null; 
                    if (Reporter != null) Reporter.ProgressUpdated(); 
                }
            } 
        }

        public string Suffix
        {
            get { return _Suffix ?? ""; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // The stored suffix carries its own leading space and parentheses, so "12" is
                    // shown as " (12)".
                    _Suffix = value = " (" + value + ")";
                }
                else
                {
                    _Suffix = null;
                }

                if (Reporter != null) Reporter.ProgressUpdated();
            }
        }

        public int Value 
        { 
            get 
            { 
                return _Value; 
            } 
            set 
            { 
                // Nested tasks -- special handling of progress
                if (save_count == 0 || !ShowNestedProgress)
                {   
                    // The reporter is notified only when the value actually changes.
                    if (value != _Value)
                    {   
                        _Value = value; 
                        if (Reporter != null) Reporter.ProgressUpdated(); 
                    }
                }
            } 
        }

        public int Range 
        { 
            get 
            { 
                return _Range; 
            } 
            set 
            { 
                // Nested tasks -- special handling of progress
                if (save_count == 0 || !ShowNestedProgress)
                {   
                    _Range = value; if (Reporter != null) Reporter.ProgressUpdated(); 
                }
            } 
        }

        private Queue<string> messages = new Queue<string>();
        public int MessageCount { get { return messages.Count; } }
        public string[] Messages
        {
            get
            {
                List<string> msglist = new List<string>();

                // Reading drains the queue: each message is returned once, oldest first, and a
                // second read straight after returns an empty array.
                if(messages.Count > 0)
                {
                    lock (messages)
                    {
                        while (messages.Count > 0)
                        {
                            msglist.Add(messages.Dequeue());    // FIFO
                        }
                    }
                }

                return msglist.ToArray();
            }
        }

        public Thread Worker { get; private set; }

        public TaskFunction Function { get; private set; }
        public TaskFinished Finished { get; private set; }
        public bool Sync { get; private set; }

        public Exception BackgroundException { get; set; }
        public Exception ExceptionSuffix { get; set; }		// special wrapper on exception for certain circumstances

        public bool Cancelled { get; set; }

        public bool Success { get; set; }
        public object Result { get; set; }

        public bool IsBusy { get; set; }
        public XmlComm Comm { get; set; }

        public bool ShowNestedProgress { get; set; } // To show nested progress if true

        public class CancelledException : Exception
        {
            // 1. Default constructor: message explains the operation was canceled by the user
            public CancelledException() : this(null, null) { }

            // 2. Custom message, no nested (inner) exception
            public CancelledException(string msg) : this(msg, null) { }

            // 3. Custom message plus nested (inner) exception
            public CancelledException(string msg, Exception innerException)
                : base(msg ?? Lanlavo.Locale.Res.ErrOperationCancelled, innerException)
            { }
        }

        public TaskInstance(TaskManager manager, IProgress reporter, bool sync, TaskFunction function, TaskFinished finished)
        {
            this.Manager = manager;
            this.Reporter = reporter;
            this.Sync = sync;
            this.Function = function;
            this.Finished = finished;
        }


        ~TaskInstance()
        {
            BackgroundException = null;
            Result = null;
        }


        public TaskInstance SaveProgress()
        {
            save_count++;
            // The snapshot has no reporter, so setting its properties notifies nothing, and its
            // own save_count is zero, so Title, Value and Range are stored directly.
            return new TaskInstance(null, null, Sync, null, null) 
                { 
                    Title = Title, 
                    Subtitle = Subtitle, 
                    _Suffix = _Suffix,
                    Value = Value, 
                    Range = Range 
                };
        }


        public void RestoreProgress(TaskInstance other)
        {
            save_count--;

            // With ShowNestedProgress set, the outer values were never overwritten, so nothing is
            // restored; a snapshot with neither title nor subtitle is not applied either.
            if (!ShowNestedProgress && (!string.IsNullOrEmpty(other.Title) || !string.IsNullOrEmpty(other.Subtitle)))
            {
                Title = other.Title;
                Subtitle = other.Subtitle;
                _Suffix = other._Suffix;
                Value = other.Value;
                Range = other.Range;
            }
        }


        public void Start()
        {
            IsBusy = true;
            Reporter.Start(this);
            Worker = new Thread(BackgroundFunc);
            Worker.IsBackground = true;
            // Success stays false unless the function returns and no cancel was requested.
            Success = false;
            Worker.Start();
        }


        private void BackgroundFunc()
        {
            // Comm is cleared at the start and end of the run, so Cancel only closes a connection
            // set during this run.
            Comm = null;
            
            try
            {
                Result = Function(this);
                // A function that returns normally after Cancel still ends as cancelled, because
                // this throws into the catch below.
                CheckForCancel();
                Success = true;
            }
            catch(Exception e)
            {
                // Anything thrown after a cancel request, including a failure caused by closing
                // Comm, is reported as a CancelledException.
                if (Cancelled)
                {
                    BackgroundException = new CancelledException();
                }
                else
                {
                    BackgroundException = e;
                }
            }

            IsBusy = false;

            Comm = null;
            // The manager is told first, then the reporter runs the Finished callback, then the
            // next task is started. Only after that are the references cleared, so the instance
            // keeps nothing alive.
            Manager.Finish(this);
            Reporter.Finish(this, Finished);
            Manager.StartNext();
            Manager = null;
            Reporter = null;
            Function = null;
            Finished = null;
            Comm = null;
            GC.Collect();
        }



        public void CheckForCancel()
        {
            if (Cancelled)
            {
                throw new CancelledException();
            }
        }


        public void Init(string title, int range)
        {
            Title = title;
            Subtitle = "";
            Range = range;
            // Starting at -1 lets the first Step bring Value to 0.
            Value = -1;
        }


        public void Step(string subtitle)
        {
            Value++;
            Subtitle = subtitle;
        }


        public void Counter(String prefix, int counter, int counter_end)
        {
            string counter_title = "";

            if (!string.IsNullOrEmpty(prefix)) { counter_title += prefix + " "; }

            // A counter_end of 0 means there is no total. Counter 5 with end 10 shows 5, the
            // localized separator and 10; counter 5 alone shows 5.
            if (counter_end != 0)
            {
                counter_title += counter.ToString() + Lanlavo.Locale.Res.LabelOf + counter_end.ToString();
            }
            else
            {
                counter_title += counter.ToString();
            }

            Suffix = counter_title;
        }

        public void Counter(string prefix, int counter)
        {
            Counter(prefix, counter, 0);
        }

        public void Counter(int counter, int counter_end)
        {
            Counter((string)null, counter, counter_end);
        }

        public void Counter(int counter)
        {
            Counter((string)null, counter, 0);
        }


        const int default_counter_block = 1000;

        public void Increment(string prefix, ref int counter, int counter_end, int counter_block)
        {
            counter++;

            // With the default block of 1000, going from 999 to 1000 updates the display and 1001
            // does not; a block of 0 updates on every call.
            if (counter_block == 0 || counter % counter_block == 0)
            {
                Counter(prefix, counter, counter_end);
            }
        }

        public void Increment(ref int counter)
        {
            Increment(null, ref counter, 0, default_counter_block);
        }

        public void Increment(ref int counter, int counter_end)
        {
            Increment(null, ref counter, counter_end, default_counter_block);
        }

        public void Increment(string prefix, ref int counter)
        {
            Increment(prefix, ref counter, 0, default_counter_block);
        }

        public void Increment(string prefix, ref int counter, int counter_end)
        {
            Increment(prefix, ref counter, counter_end, default_counter_block);
        }

        
        public void ShowMessage(string message)
        {
            lock (messages)
            {
                messages.Enqueue(message);
            }

            if (Reporter != null) Reporter.ProgressUpdated();
        }


        // Canceling operation
        public void Cancel()
        {
            Cancelled = true;
            Title = Lanlavo.Locale.Res.MsgCancellingPleaseWait;
            // Any connection the task set during this run is closed with Close(true), and
            // BackgroundFunc reports the resulting failure as a cancel.
            if (Comm != null)
            {
                Comm.Close(true);
            }
        }
    }
}
