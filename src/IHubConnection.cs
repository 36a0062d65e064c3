/*
 * The subset of the SignalR HubConnection surface used by HubClient, the extension and the
 * interceptor, implemented by HubConnectionAdapter. State reports Disconnected, Connecting,
 * Connected or Reconnecting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lantenix.Common.SignalR
{
    public interface IHubConnection
    {
        Microsoft.AspNetCore.SignalR.Client.HubConnectionState State { get; }
        Task DisposeAsync();
        Task StartAsync(CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
        Task InvokeCoreAsync(string metod, params object[] args);

        IDisposable On(string methodName, Type[] parameterTypes, Func<object[], object, Task> handler, object state);
    }
}
