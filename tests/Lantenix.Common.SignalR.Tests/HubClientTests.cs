/*
 * Exercises the SignalR client library end to end against real hubs started by HubServer, and in
 * two tests against a counting connection or the retry policies alone. Most tests build a client
 * host with AddLantenixSignalR, resolve a client, start it, and then check what the hub recorded
 * through Next or what came back to a receiver. TestHub answers every Send with Receive(value, 2),
 * which is why received texts end in " 2".
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantenix.Common.Logging;
using Lantenix.Common.SignalR.Client;
using Lantenix.Common.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Converters;
using Xunit;

namespace Lantenix.Common.SignalR.Tests
{
    public class HubClientTests
    {
        /// <summary>
        /// Empty types used only as type arguments, so that A and B each get their own registered
        /// client.
        /// </summary>
        public class A;
        public class B;
        public enum Color { Red }
        /// <summary>
        /// Enum pairs for the older client registration. Their member names match the hub's Send
        /// and Receive, and the two pairs give two separate clients.
        /// </summary>
        public enum ClientMethods { Receive }
        public enum ServerMethods { Send }
        public enum OtherClientMethods { Receive }
        public enum OtherServerMethods { Send }

        public interface IHubMethods
        {
            Task Send(string text);
        }

        public interface IReceiver
        {
            Task Receive(string text, int count);
        }

        public class Receiver : IReceiver
        {
            public TaskCompletionSource<string> Received { get; } = new TaskCompletionSource<string>();

            /// <summary>
            /// TrySetResult keeps the first text and ignores later calls instead of throwing; its
            /// bool result is wrapped only so a Task is returned. For example, Receive("a", 2)
            /// completes Received with "a 2".
            /// </summary>
            public Task Receive(string text, int count) => Task.FromResult(Received.TrySetResult($"{text} {count}"));
        }

        /// <summary>
        /// Upper bound on every wait for a start or a callback, so a hub that never answers fails
        /// the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Resolves the concrete HubClient&lt;T&gt; and starts it, failing if the connection is not
        /// made within Patience.
        /// </summary>
        private static async Task<HubClient<T>> Start<T>(IServiceProvider services)
        {
            var client = services.GetRequiredService<HubClient<T>>();
            await client.Start().WaitAsync(Patience);
            return client;
        }

        [Fact]
        public async Task Enums_go_as_names_and_the_json_callback_is_applied()
        {
            await using var hub = await HubServer.Start();
            using var host = HubServer.Client(s => s.AddLantenixSignalR(
                b => b.AddClient<A>(_ => hub.Url(), _ => { }),
                o => o.WithJsonSerializerOptions(settings => settings.Converters.Add(new UnixDateTimeConverter()))));
            var connection = (await Start<A>(host.Services)).HubConnection;

            // The hub takes a JsonElement, so it records what went over the wire. The enum arrives
            // as its name "Red", and the date ten seconds after the Unix epoch arrives as 10
            // through the UnixDateTimeConverter added by the settings callback.
            await connection.InvokeCoreAsync("Send", Color.Red);
            await connection.InvokeCoreAsync("Send", DateTime.UnixEpoch.AddSeconds(10));

            Assert.Equal("Red", await hub.Next());
            Assert.Equal("10", await hub.Next());
        }

        [Fact]
        public async Task Each_client_reaches_its_own_hub()
        {
            await using var hubA = await HubServer.Start();
            await using var hubB = await HubServer.Start();
            using var host = HubServer.Client(s => s.AddLantenixSignalR(b => b
                .AddClient<A>(_ => hubA.Url(), _ => { })
                .AddClient<B>(_ => hubB.Url(), _ => { })));

            // Each client is resolved by its type argument. "a" reaching hubA and "b" reaching
            // hubB shows that the two registrations keep separate URLs.
            await (await Start<A>(host.Services)).HubConnection.InvokeCoreAsync("Send", "a");
            await (await Start<B>(host.Services)).HubConnection.InvokeCoreAsync("Send", "b");

            Assert.Equal("a", await hubA.Next());
            Assert.Equal("b", await hubB.Next());
        }

        [Fact]
        public async Task A_configured_url_wins_and_no_url_anywhere_throws()
        {
            await using var hub = await HubServer.Start();
            // The client's own URL points at a free port where nothing listens, while
            // HttpConnectionOptions names the running hub; the text arriving at the hub shows that
            // the configured options take precedence.
            using var configured = HubServer.Client(s => s
                .Configure<HttpConnectionOptions>(options => options.Url = hub.Url())
                .AddLantenixSignalR(b => b.AddClient<A>(_ => HubServer.Url(HubServer.FreePort()), _ => { })));
            await (await Start<A>(configured.Services)).HubConnection.InvokeCoreAsync("Send", "configured");
            Assert.Equal("configured", await hub.Next());

            // With no configured options and a URL factory that returns null, resolving the client
            // throws at once with the message checked below.
            using var none = HubServer.Client(s => s.AddLantenixSignalR(b => b.AddClient<A>(_ => null, _ => { })));
            var error = Assert.Throws<InvalidOperationException>(() => none.Services.GetRequiredService<IHubClient<A>>());
            Assert.Equal("No agenthublocation configured", error.Message);
        }

        [Fact]
        public void The_unnamed_client_is_the_IHubClient()
        {
            using var host = HubServer.Client(s => s.AddLantenixSignalR(b => b.AddClient(_ => HubServer.Url(HubServer.FreePort()), _ => { })));

            // AddClient without a type argument registers under HubClient<SignalRServiceBuilder>,
            // and the same instance answers for IHubClient.
            Assert.Same(host.Services.GetRequiredService<HubClient<SignalRServiceBuilder>>(), host.Services.GetRequiredService<IHubClient>());
        }

        [Fact]
        public async Task Hub_calls_reach_the_handler_given_in_either_form()
        {
            await using var hub = await HubServer.Start();
            var receiver = new Receiver();
            // Client A is given a ready instance through a factory. Client B names the Receiver
            // type, which comes from the container, so the check below reads the singleton
            // registered here.
            using var host = HubServer.Client(s => s.AddSingleton<Receiver>().AddLantenixSignalR(b => b
                .AddClient<A>(_ => hub.Url(), c => c.AddClientMethods<IReceiver>(_ => receiver))
                .AddClient<B>(_ => hub.Url(), c => c.AddClientMethods<IReceiver, Receiver>())));

            await (await Start<A>(host.Services)).HubConnection.InvokeCoreAsync("Send", "a");
            await (await Start<B>(host.Services)).HubConnection.InvokeCoreAsync("Send", "b");

            Assert.Equal("a 2", await receiver.Received.Task.WaitAsync(Patience));
            Assert.Equal("b 2", await host.Services.GetRequiredService<Receiver>().Received.Task.WaitAsync(Patience));
        }

        [Fact]
        public async Task A_hub_method_proxy_invokes_the_hub_method()
        {
            await using var hub = await HubServer.Start();
            using var host = HubServer.Client(s => s.AddLantenixSignalR(b => b.AddClient<A>(_ => hub.Url(), c => c.AddHubMethods<IHubMethods>())));
            await Start<A>(host.Services);

            await host.Services.GetRequiredService<IHubMethods>().Send("proxied");

            Assert.Equal("proxied", await hub.Next());
        }

        [Fact]
        public async Task Invoke_calls_the_hub_method_named_after_the_caller()
        {
            await using var hub = await HubServer.Start();
            using var host = HubServer.Client(s => s.AddLantenixSignalR(b => b.AddClient<A>(_ => hub.Url(), _ => { })));
            await Start<A>(host.Services);

            await Send(host.Services.GetRequiredService<IHubClient<A>>(), "invoked");

            Assert.Equal("invoked", await hub.Next());
        }

        /// <summary>
        /// Invoke fills its method name from CallerMemberName, so this helper's name, Send, is the
        /// hub method called; renaming the helper changes the target.
        /// </summary>
        private static Task Send(IHubClient<A> client, string text) => client.Invoke(client.Params(text));

        [Fact]
        public async Task The_application_starts_and_stops_its_clients()
        {
            await using var hub = await HubServer.Start();
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Services.AddSingleton<ILog, Log>().AddLantenixSignalR(b => b.AddClient<A>(_ => hub.Url(), _ => { }));
            await using var app = builder.Build();
            app.UseLantenixSignalR();
            // The connection is taken before the app starts. UseLantenixSignalR is what ties the
            // client's start and stop to the application's.
            var connection = app.Services.GetRequiredService<HubClient<A>>().HubConnection;

            await app.StartAsync();
            // Polls every 50 ms, at most 200 times (about 10 seconds), rather than assuming the
            // connection is up as soon as StartAsync returns.
            for (var wait = 0; wait < 200 && connection.State != HubConnectionState.Connected; wait++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(HubConnectionState.Connected, connection.State);

            // The state is checked right after StopAsync with no polling, so stopping the
            // application must already have finished the disconnect.
            await app.StopAsync();
            Assert.Equal(HubConnectionState.Disconnected, connection.State);
        }

        [Fact]
        public async Task Start_retries_until_the_hub_comes_up_and_Stop_disconnects()
        {
            // A port with no hub on it yet, so the first connection attempts fail.
            var port = HubServer.FreePort();
            using var host = HubServer.Client(s => s.AddLantenixSignalR(b => b.AddClient<A>(_ => HubServer.Url(port), _ => { })));
            var client = host.Services.GetRequiredService<HubClient<A>>();

            var start = client.Start();
            await Task.Delay(1000);
            // After a second with nothing listening, Start is still pending rather than having
            // failed or finished.
            Assert.False(start.IsCompleted);

            // The hub comes up on the same port, and the pending Start is expected to complete
            // within Patience.
            await using var hub = await HubServer.Start(port);
            await start.WaitAsync(Patience);
            Assert.Equal(HubConnectionState.Connected, client.HubConnection.State);

            await client.Stop();
            Assert.Equal(HubConnectionState.Disconnected, client.HubConnection.State);
        }

        /// <summary>
        /// Counts StartAsync calls, using Interlocked so concurrent calls keep the count exact. The
        /// 100 ms delay before State becomes Connected keeps the first start running while the
        /// other calls arrive.
        /// </summary>
        private class CountingConnection : IHubConnection
        {
            public int Starts;

            public HubConnectionState State { get; private set; }

            public async Task StartAsync(CancellationToken cancellationToken = default)
            {
                Interlocked.Increment(ref Starts);
                await Task.Delay(100);
                State = HubConnectionState.Connected;
            }

            public Task DisposeAsync() => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

            public Task InvokeCoreAsync(string method, params object[] args) => Task.CompletedTask;

            public IDisposable On(string methodName, Type[] parameterTypes, Func<object[], object, Task> handler, object state) => null;
        }

        [Fact]
        public async Task Concurrent_starts_start_the_connection_once()
        {
            var connection = new CountingConnection();
            var log = new Log(NullLoggerFactory.Instance);
            // Built by hand around the counting connection, so no hub or container is involved.
            var client = new HubClient<A>(connection, log, new DualCheckLocking(log, new AsyncLock(log)));

            // Five Start calls run concurrently. A count of 1 means the other four waited for the
            // lock and then found their check no longer held.
            await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => client.Start())).WaitAsync(Patience);

            Assert.Equal(1, connection.Starts);
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(3, 20)]
        [InlineData(9, 300)]
        public void Reconnect_delays_grow_to_five_minutes(long previousRetries, int seconds)
        {
            var log = new Log(NullLoggerFactory.Instance);
            // Both InfiniteRetries classes must agree: after 0 previous retries the delay is 0,
            // after 3 it is 20 seconds, and after 9 it is 300 seconds, which is five minutes.
            var context = new RetryContext { PreviousRetryCount = previousRetries };

            Assert.Equal(TimeSpan.FromSeconds(seconds), new InfiniteRetries(log).NextRetryDelay(context));
            Assert.Equal(TimeSpan.FromSeconds(seconds), new Client.InfiniteRetries(log).NextRetryDelay(context));
        }

        [Fact]
        public async Task The_older_client_binds_handlers_invokes_starts_and_stops()
        {
            await using var hub = await HubServer.Start();
            await using var otherHub = await HubServer.Start();
            // The older registration is keyed by a client-methods enum and a server-methods enum.
            // The two different pairs give two clients, each with its own hub URL.
            using var host = HubServer.Client(s => s.AddLantenixSignalR()
                .AddSignalRHubClient<ClientMethods, ServerMethods>(_ => hub.Url())
                .AddSignalRHubClient<OtherClientMethods, OtherServerMethods>(_ => otherHub.Url()));
            var client = host.Services.GetRequiredService<HubClient<ClientMethods, ServerMethods>>();
            var received = new TaskCompletionSource<string>();
            // Binds ClientMethods.Receive to a handler with string and int parameters, matching
            // TestHub's Receive(value, 2) call back.
            client.For<HubClient<ClientMethods, ServerMethods>, ClientMethods, ServerMethods>(ClientMethods.Receive)
                .Callback<string, int>((text, count) => Task.FromResult(received.TrySetResult($"{text} {count}")));

            await client.Start().WaitAsync(Patience);
            // The server method is named by the enum member, so ServerMethods.Send invokes the
            // hub's Send.
            await client.Invoke(ServerMethods.Send, "older");

            Assert.Equal("older", await hub.Next());
            Assert.Equal("older 2", await received.Task.WaitAsync(Patience));
            await client.Stop();
            Assert.Equal(HubConnectionState.Disconnected, client.HubConnection.State);

            // The second pair's client is resolved and started separately, and its text must
            // arrive at otherHub.
            var other = host.Services.GetRequiredService<HubClient<OtherClientMethods, OtherServerMethods>>();
            await other.Start().WaitAsync(Patience);
            await other.Invoke(OtherServerMethods.Send, "other");
            Assert.Equal("other", await otherHub.Next());
        }
    }
}
