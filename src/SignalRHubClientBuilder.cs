/*
 * Collects, for one client, the handler that receives hub-to-client calls and the interfaces that
 * get proxies for client-to-hub calls. The handler choice is stored as a delegate and only run by
 * Configure when the container creates the client. Configure also records that client, and the
 * proxy factories read the recorded client, so a proxy must be resolved after its client has been
 * created.
 */
using System;
using Castle.DynamicProxy;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Lantenix.Common.Utilities;

namespace Lantenix.Common.SignalR
{
    public class SignalRHubClientBuilder
    {
        private readonly SignalRServiceBuilder _signalRServiceBuilder;
        private readonly IServiceCollection _services;
        /// <summary>
        /// Starts as a no-op so a client without handlers can still be configured; a later
        /// AddClientMethods call replaces an earlier one rather than adding to it.
        /// </summary>
        private Action<IHubClient, IServiceProvider> _configureActionCallbackMethods = (_, __) => { };
        private IHubClient _configuredHubClient;

        public SignalRHubClientBuilder(SignalRServiceBuilder signalRServiceBuilder, IServiceCollection services)
        {
            _signalRServiceBuilder = signalRServiceBuilder;
            _services = services;
        }

        public SignalRServiceBuilder AddClientMethods<TMethodsHandledByClient>(Func<IServiceProvider, TMethodsHandledByClient> getHandler)
        {
            return _signalRServiceBuilder.With(() =>
            {
                _configureActionCallbackMethods = (hubClient, serviceProvider) =>
                {
                    hubClient.Callback(getHandler(serviceProvider));
                };
            });
        }

        public SignalRServiceBuilder AddClientMethods<TMethodsHandledByClient, TImplementation>() where TImplementation : TMethodsHandledByClient
        {
            return AddClientMethods<TImplementation>(provider => provider.GetService<TImplementation>());
        }

        public SignalRHubClientBuilder AddHubMethods<TMethodsHandledByHub>() where TMethodsHandledByHub : class
        {
            return this.With(() =>
            {
                // The proxy is a singleton, so it keeps whichever client was recorded when it was
                // first resolved.
                _services.AddSingleton(provider => new ProxyGenerator().CreateInterfaceProxyWithoutTarget<TMethodsHandledByHub>(new HubMethodInvocator(_configuredHubClient)));
            });
        }

        public IHubClient Configure(IHubClient hubClient, IServiceProvider serviceProvider)
        {
            
            return hubClient
                .With(() => _configureActionCallbackMethods(hubClient, serviceProvider))
                .With(() => _configuredHubClient = hubClient);
        }


    }
}
