using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Framework.Threading
{
    public static class Tasks
    {
        /// <summary>
        /// One already-completed task, shared by all callers.
        /// </summary>
        public static readonly Task Completed = Task.FromResult(true);

        /// <summary>
        /// Lets a task run on without waiting for it, observing its failure so it is not raised later.
        /// </summary>
        public static void Forget(this Task task)
        {
            // Reading Exception marks the fault as observed, and the continuation runs only when
            // the task faulted.
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Gets the result of a task that has completed, or the default value when it failed or was canceled.
        /// </summary>
        public static T SafeResult<T>(this Task<T> task)
        {
            // This never blocks or throws. A task that is still running also gives the default.
            return task.Status == TaskStatus.RanToCompletion ? task.Result : default(T);
        }

        /// <summary>
        /// Cancels the source, ignoring a source that was already disposed and the failures of its callbacks.
        /// </summary>
        public static void CancelSilently(this CancellationTokenSource source, bool throwOnFirstException = false)
        {
            try
            {
                // A source that was already disposed throws ObjectDisposedException here.
                source.Cancel(throwOnFirstException);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
            }
        }
    }
}
