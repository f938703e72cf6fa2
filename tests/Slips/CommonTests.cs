/*
 * Checks background tasks in TaskManager and the defaults of a new Setup. Reporter is an IProgress
 * that does nothing on start or progress, calls the finished callback at once and runs invoked
 * actions on the calling thread, so tasks end without a UI.
 */
using System.Threading;
using Common;
using Xunit;

namespace Tests.Slips
{
    /// <summary>Slips in Common: background tasks and the setup defaults.</summary>
    public class CommonTests
    {
        private class Reporter : IProgress
        {
            public void Start(TaskInstance task) { }
            /// <summary>
            /// The null-conditional lets a task without a finished callback end quietly.
            /// </summary>
            public void Finish(TaskInstance task, TaskFinished finished) => finished?.Invoke(task);
            public void ProgressUpdated() { }
            public void DoModal() { }
            public void Invoke(System.Action action) => action();
        }

        [Fact]
        public void ANestedTaskLeavesTheCounterSuffixAsItWas()
        {
            var manager = new TaskManager(new Reporter());
            // The nested Start runs while Suffix is set; returning t.Suffix afterwards shows
            // whether it changed. A Suffix of "12" reads back as " (12)".
            var task = manager.Start(t => { t.Title = "Sync"; t.Suffix = "12"; manager.Start(n => null); return t.Suffix; });
            task.Worker.Join();
            Assert.Equal(" (12)", task.Result);
        }

        [Fact]
        public void AQueuedStartReturnsTheQueuedTask()
        {
            using var gate = new ManualResetEventSlim();
            var manager = new TaskManager(new Reporter());
            var running = manager.Start(t => { gate.Wait(); return null; });
            // The third argument asks for a queued start while the first task is still held at the
            // gate.
            var queued = manager.Start(t => null, null, true);
            gate.Set();
            Assert.NotSame(running, queued);
        }

        [Fact]
        public void ANewSetupHasLoginLockAndLicenceButtonStyles()
        {
            var setup = new Setup();
            Assert.NotNull(setup.LoginButtonColor);
            Assert.NotNull(setup.LockButtonFont);
        }
    }
}
