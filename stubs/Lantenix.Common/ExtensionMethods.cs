/*
 * Stand-in for the maker's common library Lantenix.Common, which can't be had here: only the
 * extension methods that Lantenix.Common.SignalR calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lantenix.Common.ExtensionMethods
{
    public static class ExtensionMethods
    {
        public static T With<T>(this T value, Action action)
        {
            action();
            return value;
        }

        public static T With<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Lets the task run unawaited; a fault is observed so it is not rethrown elsewhere.
        /// </summary>
        public static void Ignore(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static ConfiguredTaskAwaitable ReturnOnAnyThread(this Task task) => task.ConfigureAwait(false);

        public static ConfiguredTaskAwaitable<T> ReturnOnAnyThread<T>(this Task<T> task) => task.ConfigureAwait(false);
    }
}
