/*
 * Sets up the SignalR Newtonsoft protocol with enums written as strings, registers the endless
 * retry policy and runs the caller's client registrations. UseLantenixSignalR then starts every
 * IHubClientLifetime once the application has started and, when it is stopping, waits for all of
 * them to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Lantenix.Common.ExtensionMethods;

namespace Lantenix.Common.SignalR
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddLantenixSignalR(this IServiceCollection services, 
            Action<SignalRServiceBuilder>? builder = null, 
            Func<SignalROptions, SignalROptions>? options = null)  
        {
            // With no options delegate, Empty is used as is, so only the string-enum converter
            // applies.
            var signalROptions = (options ?? (x => x)).Invoke(SignalROptions.Empty);
            services.AddSignalR()
                .AddNewtonsoftJsonProtocol(jsonOptions =>
                {
                    jsonOptions.PayloadSerializerSettings.Converters.Add(new StringEnumConverter());
                    // This runs after the converter is added, so a caller's callback can see or
                    // remove it.
                    signalROptions.JsonSerializerOptions(jsonOptions.PayloadSerializerSettings);
                });
            
            services.AddSingleton<IRetryPolicy, InfiniteRetries>();
            (builder ?? (_ => { }))(new SignalRServiceBuilder(services));
            return services;
        } 
        
        public static IApplicationBuilder UseLantenixSignalR(this IApplicationBuilder app)
        {
            var applicationLifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();
            var hubConnections = app.ApplicationServices.GetServices<IHubClientLifetime>();
            applicationLifetime.ApplicationStarted.Register(() =>
            {
                // Starts are not awaited, so application startup is not held up by a hub that
                // keeps retrying.
                hubConnections.ForEach(connection => connection.Start().Ignore());
            });
            applicationLifetime.ApplicationStopping.Register(() => Task.WaitAll(hubConnections.Select(connection => connection.Stop()).ToArray()));
            return app;
        }
    }
}
