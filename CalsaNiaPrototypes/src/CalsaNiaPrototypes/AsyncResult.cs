using System;
using System.Threading;

namespace CalsaNiaPrototypes
{
    /// <summary>
    /// An IAsyncResult completed once by the operation it stands for
    /// </summary>
    public class AsyncResult<T> : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
        private int completed;
        private T result;
        private Exception exception;

        public AsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle => waitHandle;
        public bool CompletedSynchronously => false;
        public bool IsCompleted => Volatile.Read(ref completed) == 1;

        /// <summary>
        /// Completes the operation with its result or the exception it failed with; later calls are ignored
        /// </summary>
        public void SetAsCompleted(T result, Exception exception)
        {
            // Only the first caller stores a result; later or racing calls return here untouched.
            if (Interlocked.Exchange(ref completed, 1) != 0)
                return;

            this.result = result;
            this.exception = exception;
            // The handle is set before the callback, so a callback that calls EndInvoke does not
            // block.
            waitHandle.Set();
            callback?.Invoke(this);
        }

        /// <summary>
        /// Waits for the operation, then throws the exception it failed with or returns its result
        /// </summary>
        public T EndInvoke()
        {
            // Blocks until SetAsCompleted has run; the handle is never reset.
            waitHandle.WaitOne();
            if (exception != null)
                throw exception;
            return result;
        }
    }
}
