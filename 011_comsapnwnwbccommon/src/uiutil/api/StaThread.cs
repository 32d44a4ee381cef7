using System;
using System.Collections.Concurrent;
using System.Threading;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    /// A dedicated single-threaded-apartment background thread that runs queued tasks one after the other.
    /// </summary>
    public class StaThread
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public StaThread(string name)
        {
            Thread thread = _thread = new Thread(() =>
            {
                foreach (Action action in _queue.GetConsumingEnumerable())
                {
                    action();
                }
            })
            { Name = name, IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs <paramref name="task"/> on this thread after <paramref name="delayMs"/> milliseconds.
        /// </summary>
        public TaskState BeginRun(Task task, int delayMs = 0, string description = null)
        {
            TaskState state = new TaskState(description);
            Action run = () =>
            {
                try
                {
                    task.Method(state, task.Args);
                }
                catch (Exception ex)
                {
                    state.Error = ex;
                    Log.LogException(ex, "Task failed: " + description);
                }
                state.RaiseFinished();
            };
            if (delayMs > 0)
            {
                System.Threading.Tasks.Task.Delay(delayMs).ContinueWith(_ => _queue.Add(run));
            }
            else
            {
                _queue.Add(run);
            }
            return state;
        }

        /// <summary>
        /// True when called on this thread.
        /// </summary>
        public bool IsSameThread()
        {
            return Thread.CurrentThread == _thread;
        }

        /// <summary>
        /// Runs <paramref name="method"/> with <paramref name="args"/> on this thread.
        /// </summary>
        public TaskState BeginRun(TaskDelegate method, params object[] args)
        {
            return BeginRun(new Task(method, args));
        }
    }

    /// <summary>
    /// The user-interface thread of the program.
    /// </summary>
    public static class UI
    {
        public static StaThread Thread { get; } = new StaThread("UI");
    }
}
