/*
 * Reconnect policy that never stops retrying, because it always returns a delay and never null.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Lantenix.Common.Logging;
using System;

namespace Lantenix.Common.SignalR.Client
{
    public class InfiniteRetries : IRetryPolicy
    {
        private readonly ILog _log;

        private TimeSpan[] _intervals = new[]
        {
            TimeSpan.FromSeconds(0),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5)
        };

        public InfiniteRetries(ILog log)
        {
            _log = log.For(this);
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // The previous retry count indexes the delay table and is clamped to its last entry,
            // e.g. count 0 gives 0 s, count 3 gives 20 s, and count 6 or more gives 5 minutes.
            var interval = _intervals[Math.Min(retryContext.PreviousRetryCount, _intervals.Length - 1)];

            _log.This(() => $"Reconnect will retry in {interval}");

            return interval;
        }
    }
}
