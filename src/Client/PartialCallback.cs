/*
 * Completes the binding begun by For: each Callback overload registers an async handler on the hub
 * connection under the client method's string form, and hands back a T through With so more
 * bindings can chain.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Lantenix.Common.ExtensionMethods;
using System;
using System.Threading.Tasks;

namespace Lantenix.Common.SignalR.Client
{
    public class PartialCallback<T, TClientMethods, TServerMethods> 
        where T : HubClient<TClientMethods, TServerMethods>
    {
        private readonly T _hubClient;
        /// <summary>
        /// The method to bind, turned into a string only when a Callback overload runs.
        /// </summary>
        private readonly TClientMethods _clientMethod;

        public PartialCallback(
            T hubClient,
            TClientMethods clientMethod)
        {
            _hubClient = hubClient;
            _clientMethod = clientMethod;
        }

        /// <summary>
        /// The handler name comes from interpolating the client method value, so for an enum it is
        /// the member name, which must match the name the server sends.
        /// </summary>
        public T Callback(
            Func<Task> callBack)
        {
            return _hubClient.With(() => 
                _hubClient.HubConnection.On(
                    $"{_clientMethod}",
                    callBack));
        }

        /// <summary>
        /// The generic overloads take up to four parameters; the hub connection converts each
        /// incoming argument to TParam1 onward, in order.
        /// </summary>
        public T Callback<TParam1>(
            Func<TParam1, Task> callBack)
        {
            return _hubClient.With(() => 
                _hubClient.HubConnection.On(
                    $"{_clientMethod}", 
                    callBack));
        }

        public T Callback<TParam1, TParam2>(
            Func<TParam1, TParam2, Task> callBack) 
        {
            return _hubClient.With(() =>
                _hubClient.HubConnection.On(
                    $"{_clientMethod}",
                    callBack));
        }

        public T Callback<TParam1, TParam2, TParam3>(
            Func<TParam1, TParam2, TParam3, Task> callBack) 
        {
            return _hubClient.With(() =>
                _hubClient.HubConnection.On(
                    $"{_clientMethod}",
                    callBack));
        }

        public T Callback<TParam1, TParam2, TParam3, TParam4>(
            Func<TParam1, TParam2, TParam3, TParam4, Task> callBack) 
        {
            return _hubClient.With(() =>
                _hubClient.HubConnection.On(
                    $"{_clientMethod}",
                    callBack));
        }
    }
}
