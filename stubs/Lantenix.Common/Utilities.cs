/*
 * Stand-in for the maker's common library Lantenix.Common, which can't be had here: the locks that
 * Lantenix.Common.SignalR calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lantenix.Common.Logging;

namespace Lantenix.Common.Utilities
{
    /// <summary>
    /// Asynchronous mutual exclusion: one action at a time, the others wait without blocking a thread.
    /// </summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public AsyncLock(ILog log)
        {
        }

        public async Task Execute(Func<Task> action)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                await action().ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    public class DualCheckLocking
    {
        private readonly AsyncLock _lock;

        public DualCheckLocking(ILog log, AsyncLock asyncLock)
        {
            _lock = asyncLock;
        }

        /// <summary>
        /// Runs the action only when the check holds both before and after the lock is taken.
        /// </summary>
        public async Task ExecuteOnce(Func<Task<bool>> check, Func<Task> action)
        {
            if (!await check().ConfigureAwait(false))
            {
                return;
            }

            await _lock.Execute(async () =>
            {
                if (await check().ConfigureAwait(false))
                {
                    await action().ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }
    }
}
