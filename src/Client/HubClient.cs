/*
 * Wraps a hub connection so it can be started with unlimited retries, stopped, and used to call
 * server methods named by TServerMethods values; TClientMethods is only carried here for
 * PartialCallback's handler binding.
 */
#pragma warning disable 618

using Microsoft.AspNetCore.SignalR.Client;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using System.Threading.Tasks;

namespace Lantenix.Common.SignalR.Client
{
    public class HubClient<TClientMethods, TServerMethods>
    {
        public HubConnection HubConnection { get; }

        private ILog _log;

        public HubClient(
            HubConnection hubConnection, 
            ILog log)
        {
            HubConnection = hubConnection;
            _log = log.For(this);
        }

        public Task Stop()
        {
            return HubConnection.StopAsync();
        }

        public async Task Start()
        {
            // Loops until a start attempt reports Connected, pausing five seconds after each
            // failure; it never gives up, so the returned task does not complete while the hub
            // stays unreachable.
            while (!await TryStart().ReturnOnAnyThread())
            {
                await Task.Delay(5000).ReturnOnAnyThread();
            }
        }

        private async Task<bool> TryStart()
        {
            try
            {
                await HubConnection.StartAsync().ReturnOnAnyThread();
                // A start that completes without throwing still counts as a failure unless the
                // state is Connected.
                return HubConnection.State == HubConnectionState.Connected;
            }
            catch (System.Exception e)
            {
                _log
                    .This(() => "Initial agenthubconnection start failed")
                    .WithException(e)
                    .Warning()
                    .Ignore();

                return false;
            }
        }
        public Task Invoke(TServerMethods method, params object[] parameters)
        {
            // The server method name comes from interpolating the method value, so for an enum it
            // is the member name.
            return HubConnection.InvokeCoreAsync($"{method}", parameters);
        }
    }
}

#pragma warning restore 618
