using System;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    /// The body of a <see cref="Task"/>.
    /// </summary>
    public delegate void TaskDelegate(TaskState state, object[] args);

    /// <summary>
    /// A unit of work that a <see cref="StaThread"/> runs.
    /// </summary>
    public class Task
    {
        public Task(TaskDelegate method, params object[] args)
        {
            Method = method;
            Args = args ?? new object[0];
        }

        internal TaskDelegate Method { get; }

        internal object[] Args { get; }
    }

    /// <summary>
    /// The handle of a queued <see cref="Task"/>; raises <see cref="Finished"/> when the task has run.
    /// </summary>
    public class TaskState
    {
        internal TaskState(string description)
        {
            Description = description;
        }

        /// <summary>
        /// What the task does, for tracing.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The exception the task ended with, else null.
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// Raised on the worker thread after the task has run.
        /// </summary>
        public event EventHandler Finished;

        internal void RaiseFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }
}
