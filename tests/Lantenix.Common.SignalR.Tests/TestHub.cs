/*
 * Hosts a real SignalR hub on the loopback address for the client tests, on a chosen or
 * system-assigned port. TestHub writes every Send value into a singleton channel, and Next reads
 * the values back in arrival order, so a test sees what the hub received over the wire. Client
 * builds the separate host in which tests register their clients.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Lantenix.Common.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lantenix.Common.SignalR.Tests
{
    /// <summary>
    /// Records every Send it is called with and calls Receive(value, 2) back on the caller.
    /// </summary>
    public class TestHub(Channel<string> received) : Hub
    {
        /// <summary>
        /// A JsonElement parameter accepts any JSON value. ToString gives a string's text without
        /// quotes and a number's raw digits, so "a" is recorded as a and 10 as 10.
        /// </summary>
        public async Task Send(JsonElement value)
        {
            await received.Writer.WriteAsync(value.ToString());
            await Clients.Caller.SendAsync("Receive", value.ToString(), 2);
        }
    }

    /// <summary>
    /// A real SignalR hub in a web application on 127.0.0.1.
    /// </summary>
    public sealed class HubServer : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private HubServer(WebApplication app)
        {
            _app = app;
        }

        /// <summary>
        /// Binds port 0 so the system picks a free port, reads that port, then releases it for the
        /// caller to use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Uri Url(int port) => new Uri($"http://127.0.0.1:{port}/hub");

        public static async Task<HubServer> Start(int port = 0)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Port 0, the default, lets the system choose; Url() reads back the port actually
            // bound.
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Services.AddSignalR();
            // One channel per server, shared by every hub instance it creates.
            builder.Services.AddSingleton(Channel.CreateUnbounded<string>());
            var app = builder.Build();
            app.MapHub<TestHub>("/hub");
            await app.StartAsync();
            return new HubServer(app);
        }

        public Uri Url() => Url(new Uri(_app.Urls.Single()).Port);

        /// <summary>
        /// Each call takes the next recorded value, failing after 10 seconds if none arrives.
        /// </summary>
        public Task<string> Next() =>
            _app.Services.GetRequiredService<Channel<string>>().Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        public ValueTask DisposeAsync() => _app.DisposeAsync();

        /// <summary>
        /// A client application's host, validated on build: logging, the stand-in ILog and the caller's registrations.
        /// </summary>
        public static IHost Client(Action<IServiceCollection> register)
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { EnvironmentName = Environments.Development });
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<ILog, Log>();
            register(builder.Services);
            return builder.Build();
        }
    }
}
