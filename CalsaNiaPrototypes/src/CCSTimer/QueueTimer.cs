using System;
using System.Diagnostics;
using System.Threading;

namespace CCSTimer
{
    /// <summary>
    /// A periodic timer whose ticks run one at a time, in order, on its own thread.
    /// A tick that runs late is followed at once by the ones it held up.
    /// </summary>
    public class QueueTimer
    {
        public event Action TimerTick;

        private Thread thread;
        private CancellationTokenSource cancellation;

        /// <summary>
        /// Stop first, so only one tick thread ever runs.
        /// </summary>
        public void Start(uint dueTimeMs, uint periodMs)
        {
            Stop();
            var token = (cancellation = new CancellationTokenSource()).Token;
            thread = new Thread(() => Run(dueTimeMs, periodMs, token)) { IsBackground = true, Name = "QueueTimer" };
            thread.Start();
        }

        private void Run(uint dueTimeMs, uint periodMs, CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            long next = dueTimeMs;
            // Slots follow one fixed schedule, and a cancel ends the wait with true. With a 20 ms
            // period, a 50 ms tick is followed at once by two held-up ticks.
            while (!token.WaitHandle.WaitOne((int)Math.Max(0, next - clock.ElapsedMilliseconds)))
            {
                TimerTick?.Invoke();
                if (periodMs == 0)
                    return;
                next += periodMs;
            }
        }

        /// <summary>
        /// Stops the timer; once it returns no further tick runs
        /// </summary>
        public void Stop()
        {
            cancellation?.Cancel();
            // Called from a tick, the thread cannot join itself, so it only cancels.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
                cancellation.Dispose();
                cancellation = null;
            }
            thread = null;
        }
    }
}
