/*
 * Runs an action until it completes without throwing, up to the attempt count of its
 * RetryStrategy, and waits the strategy's interval between attempts on the calling thread. Each
 * failure's message goes to the console, and the exception is rethrown after the last permitted
 * attempt.
 */
using System;
using System.Threading.Tasks;

namespace RetryPattern
{
    public class RetryExecutor
    {
        public RetryStrategy retryStrategy;
        public RetryExecutor(RetryStrategy retryStrategy)
        {
            this.retryStrategy = retryStrategy;
        }

        public void Retry(Action logic)
        {
            var count = 0;
            int max = retryStrategy.getMaxRetries();
            TimeSpan interval = retryStrategy.getTimeInterval();
            while(true)
            {
                try
                {
                    count++;
                    logic();
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                    // count is 1 on the first try, so a max of 10 allows ten calls and nine waits.
                    // A max of zero or less never matches, so retries never stop.
                    if (count == max)
                        throw;
                    Task.Delay(interval).Wait();
                    continue; 
                }
                break; 
            }
        }

    }
}
