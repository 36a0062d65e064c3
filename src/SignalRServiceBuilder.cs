/*
 * Registers hub clients in the container. Each client gets a singleton factory that builds its
 * connection, wraps it in a HubClient with its own start lock and lets the per-client builder
 * attach handlers. The same instance is also exposed as IHubClientLifetime for start and stop and
 * as IHubClient<TDiscriminator> for callers. The caller's builder callback runs at registration
 * time, while the factory runs only when the client is first resolved.
 */
using System;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Lantenix.Common.Utilities;

namespace Lantenix.Common.SignalR
{
    public class SignalRServiceBuilder
    {
        public SignalRServiceBuilder(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; }

        public SignalRServiceBuilder AddClient(Func<IServiceProvider, Uri> getHubRegistrationUrl, Action<SignalRHubClientBuilder> builder)
        {
            return this.With(() =>
            {
                // Uses SignalRServiceBuilder itself as the discriminator for the single unnamed
                // client.
                Services.AddSingleton<IHubClient>(provider => provider.GetRequiredService<HubClient<SignalRServiceBuilder>>());
                AddClient<SignalRServiceBuilder>(getHubRegistrationUrl, builder);
            });
        }
        
        public SignalRServiceBuilder AddClient<TDiscriminator>(Func<IServiceProvider, Uri> getHubRegistrationUrl, Action<SignalRHubClientBuilder> builder)
        {
            return this.With(() =>
            {
                // These forwarding registrations resolve the concrete singleton, so the lifetime
                // and typed interfaces share one instance per discriminator.
                Services.AddSingleton<IHubClientLifetime>(provider => provider.GetRequiredService<HubClient<TDiscriminator>>());

                var hubBuilder = new SignalRHubClientBuilder(this, Services);

                HubClient<TDiscriminator> HubClientFactory(IServiceProvider provider)
                {
                    // Each client receives a fresh DualCheckLocking over a fresh AsyncLock, so no
                    // lock is shared between clients.
                    return new HubClient<TDiscriminator>(CreateConnection(getHubRegistrationUrl, provider), 
                            provider.GetRequiredService<ILog>(), 
                            new DualCheckLocking(provider.GetRequiredService<ILog>(), new AsyncLock(provider.GetRequiredService<ILog>())))
                        .With(hubClient => hubBuilder.Configure(hubClient, provider));
                }
                Services.AddSingleton(HubClientFactory);
                Services.AddSingleton<IHubClient<TDiscriminator>>(provider => provider.GetRequiredService<HubClient<TDiscriminator>>());
                builder(hubBuilder);
            });
        }

        private IHubConnection CreateConnection(Func<IServiceProvider, Uri> getHubRegistrationUrl, IServiceProvider provider)
        {
            var options = provider.GetRequiredService<IOptions<HttpConnectionOptions>>();
            var httpConnectionOptions = options.Value;
            // A Url already set in the configured HttpConnectionOptions takes precedence; the
            // delegate is called only when none is set, and its result is used for this client alone.
            var url = httpConnectionOptions.Url ?? getHubRegistrationUrl(provider);

            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();

            // If Url is still null here, InvalidOperationException is thrown when the client is
            // first resolved.
            return new HubConnectionAdapter(new HubConnection(new HttpConnectionFactory(options, loggerFactory),
                provider.GetRequiredService<IHubProtocol>(), new UriEndPoint(url ?? throw new InvalidOperationException("No agenthublocation configured")), 
                provider, 
                loggerFactory, 
                provider.GetRequiredService<IRetryPolicy>()));
        }
    }
}
