using System;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// Retries a call that throws, up to MaxAttemptCount attempts, waiting RetryInterval between them
    /// (a random part of it when RandomRetryInterval is set). Gives the default result once every
    /// attempt failed.
    /// </summary>
    public class FailsafeCaller
    {
        private static Random _random = new Random();

        public int MaxAttemptCount { get; set; } = 3;
        public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(1);
        public bool RandomRetryInterval { get; set; } = true;

        public async Task<T> Do<T>(Func<Task<T>> action)
        {
            for (int attempt = 1; attempt <= MaxAttemptCount; attempt++)
            {
                try
                {
                    return await action();
                }
                catch
                {
                    if (attempt == MaxAttemptCount)
                        break;
                    var wait = RandomRetryInterval ? TimeSpan.FromMilliseconds(_random.NextDouble() * RetryInterval.TotalMilliseconds) : RetryInterval;
                    await Task.Delay(wait);
                }
            }
            return default(T);
        }
    }
}
