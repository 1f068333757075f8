/*
 * Provides a manual-reset event that can be awaited. WaitAsync hands out the Task of the current
 * TaskCompletionSource, Set completes it, and Reset swaps in a fresh source only when the current
 * one has completed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuikSharp
{
    /// <summary>
    /// Does what AsyncManualResetEvent was intended to do.
    /// </summary>
    internal class AsyncManualResetEvent
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        /// that calls Set. volatile makes each reader see the instance most recently swapped in.
        /// </summary>
        private volatile TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Returns a Task to wait on for signal.
        /// </summary>
        public Task WaitAsync() { return m_tcs.Task; }

        /// <summary>
        /// Causes all current and future waits on a non-signaled MRE to complete immediately until Reset is called.
        /// </summary>
        public void Set()
        {
            // TrySetResult makes repeated Set calls harmless, because a second call returns false
            // instead of throwing.
            m_tcs.TrySetResult(true);
        }

        /// <summary>
        /// Resets the signaled state of an SyncManualResetEvent.
        /// </summary>
        public void Reset()
        {
            while (true)
            {
                var tmp = m_tcs;
                // An unsignaled event needs no reset. Otherwise CompareExchange replaces the
                // source only if no other thread swapped it in the meantime, and the loop retries
                // if one did.
                if (!tmp.Task.IsCompleted ||
                    Interlocked.CompareExchange(ref m_tcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), tmp) == tmp)
                    return;
            }
        }
    }
}
