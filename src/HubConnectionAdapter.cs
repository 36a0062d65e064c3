/*
 * Forwards each IHubConnection member unchanged to a wrapped SignalR HubConnection, letting
 * HubClient and the proxies work against the interface rather than the concrete class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Lantenix.Common.SignalR
{
    public class HubConnectionAdapter : IHubConnection
    {
        private readonly HubConnection _toAdapt;

        public HubConnectionAdapter(HubConnection toAdapt)
        {
            _toAdapt = toAdapt;
        }
        public HubConnectionState State => _toAdapt.State;

        public Task DisposeAsync() => _toAdapt.DisposeAsync().AsTask();

        public Task InvokeCoreAsync(string method, params object[] args) => _toAdapt.InvokeCoreAsync(method, args);

        /// <summary>
        /// This generic overload is not declared on IHubConnection, so callers reach it only
        /// through the concrete adapter type.
        /// </summary>
        public Task InvokeCoreAsync<TResult>(string method, params object[] args) => _toAdapt.InvokeCoreAsync<TResult>(method, args);

        /// <summary>
        /// The returned IDisposable is the SignalR subscription; disposing it removes the handler.
        /// </summary>
        public IDisposable On(string methodName, Type[] parameterTypes, Func<object[], object, Task> handler, object state) => _toAdapt.On(methodName, parameterTypes, handler, state);

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            return _toAdapt.StartAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            return _toAdapt.StopAsync(cancellationToken);
        }
    }
}
