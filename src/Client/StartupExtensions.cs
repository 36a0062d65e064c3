/*
 * Registers a singleton HubClient in dependency injection, building its HubConnection by hand from
 * configured HTTP connection options, the registered hub protocol and a retry policy.
 */
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

namespace Lantenix.Common.SignalR.Client
{
#pragma warning disable IDE1006

    public static class StartupExtensions
    {
        public static IServiceCollection AddSignalRHubClient<TClientMethods, TServerMethods>(
            this IServiceCollection services,
            Func<IServiceProvider, Uri> getHubRegistrationUrl)
        {
            // TryAdd keeps any retry policy registered earlier, so InfiniteRetries is only the
            // fallback.
            services.TryAddSingleton<IRetryPolicy, InfiniteRetries>();

            // The factory runs once, on first resolution, and does not start the connection; Start
            // must still be called on the client.
            return services.AddSingleton(provider =>
            {
                var options = provider.GetRequiredService<IOptions<HttpConnectionOptions>>();
                var httpConnectionOptions = options.Value;

                // A configured Url wins; the callback only fills the gap, for this client alone.
                var url = httpConnectionOptions.Url ?? getHubRegistrationUrl.Invoke(provider);

                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();

                var httpFactory = new HttpConnectionFactory(options, loggerFactory);

                // Throws if the callback also returned null, so resolution fails rather than
                // building a connection without an endpoint.
                var endPoint = new UriEndPoint(url ?? throw new InvalidOperationException("No agenthublocation configured"));

                return new HubClient<TClientMethods, TServerMethods>(new HubConnection(
                    httpFactory,
                    provider.GetRequiredService<IHubProtocol>(),
                    endPoint,
                    provider,
                    loggerFactory,
                    provider.GetRequiredService<IRetryPolicy>()),
                    provider.GetRequiredService<Logging.ILog>()
                );
            });
        }
    }

#pragma warning restore IDE1006
}
