using System.Diagnostics;

namespace PelreMex.Timers
{
    /// <summary>
    /// Runs its action every period on a thread of its own, one tick at a time; ticks that fall behind are caught up at once.
    /// Its clock counts 100 ns units, the unit of the PTP constants.
    /// </summary>
    public class TicTimer : ITicTimer, IDisposable
    {
        public const long TicksPerSecond = 10_000_000;

        private long periodTicks = TicksPerSecond / 1000;
        private Thread thread;
        private volatile bool running;

        public void SetPeriod(int adjustedInterval)
        {
            // adjustedInterval is in microseconds. Example: 1000 gives 10,000 ticks, which is 1
            // ms.
            periodTicks = adjustedInterval * (TicksPerSecond / 1_000_000); // microseconds
        }

        public long GetClockTime()
        {
            // Int128 keeps the product from overflowing long on high-frequency counters.
            return (long)((Int128)Stopwatch.GetTimestamp() * TicksPerSecond / Stopwatch.Frequency);
        }

        public void Start(Action action)
        {
            // Stops any earlier thread first, so only one runs.
            Dispose();
            running = true;
            thread = new Thread(() => Run(action)) { IsBackground = true, Name = "TicTimer", Priority = ThreadPriority.Highest };
            thread.Start();
        }

        private void Run(Action action)
        {
            long next = GetClockTime() + periodTicks;
            while (running)
            {
                long now = GetClockTime();
                // After a stall, it restarts from now instead of firing a burst of catch-up ticks.
                if (now - next > TicksPerSecond)
                    next = now; // stalled for over a second: start again from now
                while (running && next <= now)
                {
                    action();
                    next += periodTicks;
                }
                // Whole milliseconds, truncated, so a wake may come up to a millisecond early. The
                // loop then waits again.
                long wait = (next - GetClockTime()) * 1000 / TicksPerSecond;
                Thread.Sleep((int)Math.Max(0, wait));
            }
        }

        public void Dispose()
        {
            running = false;
            // Joining its own thread would deadlock when the action calls Dispose.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            thread = null;
        }
    }
}
