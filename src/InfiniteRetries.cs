/*
 * Supplies reconnect delays that grow from immediate to five minutes and never returns null, so
 * the automatic reconnect keeps trying indefinitely.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;
using Lantenix.Common.Logging;

namespace Lantenix.Common.SignalR
{
    public class InfiniteRetries : IRetryPolicy
    {
        private readonly ILog _log;
        private readonly TimeSpan[] _intervals = { TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), 
            TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5) };

        public InfiniteRetries(ILog log)
        {
            _log = log.For(this);
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {

            // Counts past the end of the table reuse its last entry: retry 0 waits 0 s, retry 3
            // waits 20 s, retry 9 waits five minutes.
            var interval = _intervals[Math.Min(retryContext.PreviousRetryCount, _intervals.Length - 1)];
            _log.This(() => $"Reconnect will retry in {interval}");
            return interval;
        }
    }
}
