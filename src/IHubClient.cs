/*
 * Exposes the underlying connection that handler binding and hub-method proxies use.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Lantenix.Common.SignalR 
{
    public interface IHubClient
    {
        IHubConnection HubConnection { get; } 
    }
}
