/*
 * Exposes the service collection and an AddClient overload that takes client-method and
 * server-method types plus a hub URL delegate.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lantenix.Common.SignalR
{
    public interface ISignalRBuilder
    {
        IServiceCollection Services { get; }

        SignalRServiceBuilder AddClient<TClientMethods, TServerMethods>(Func<IServiceProvider, Uri> getHubRegistrationUrl);
    }
}
