/*
 * Holds an attempt count and a wait between attempts, fixed at construction and read by
 * RetryExecutor through the two getters; neither value is checked.
 */
using System;

namespace RetryPattern
{
    public class RetryStrategy
    {
        private int MaxRetries { get; set; }
        private TimeSpan Interval { get; set; }
        public RetryStrategy(int maxRetries, TimeSpan interval)
        {
            MaxRetries = maxRetries;
            Interval = interval;
        }

        public int getMaxRetries()
        {
            return MaxRetries;
        }

        public TimeSpan getTimeInterval()
        {
            return Interval;
        }

    }
}
