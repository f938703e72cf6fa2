using System;

namespace Common
{
    /// <summary>The work of a task; its result is kept in TaskInstance.Result.</summary>
    public delegate object TaskFunction(TaskInstance task);

    /// <summary>Called when a task has finished, on the UI thread.</summary>
    public delegate void TaskFinished(TaskInstance task);

    /// <summary>The work of a task that returns nothing.</summary>
    public delegate void TaskProcedure(TaskInstance task);

    /// <summary>The work of a task with a typed result.</summary>
    public delegate T TypedTaskFunction<T>(TaskInstance task);

    /// <summary>Called with a typed task's result when it has finished.</summary>
    public delegate void TypedTaskFinished<T>(TaskInstance task, T result);

    /// <summary>
    /// Shows the progress of the tasks a TaskManager runs and hands their ends back to the UI
    /// thread.
    /// </summary>
    public interface IProgress
    {
        void Start(TaskInstance task);
        void Finish(TaskInstance task, TaskFinished finished);
        void ProgressUpdated();
        void DoModal();
        void Invoke(Action action);
    }
}
