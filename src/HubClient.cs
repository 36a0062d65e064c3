/*
 * Wraps one hub connection so it can be started with endless retries, stopped, disposed and used
 * to send calls by name. Start loops on TryStart, which hands the start lock a check that the
 * state is Disconnected together with StartAsync, then counts success only as a Connected state
 * afterwards. Any exception counts as a failure, and each failure waits five seconds before the
 * next attempt.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Lantenix.Common.Utilities;

namespace Lantenix.Common.SignalR
{
    /// <summary>
    /// TDiscriminator is not used in the body; it only makes each registered client a distinct
    /// type.
    /// </summary>
    public class HubClient<TDiscriminator> : IAsyncDisposable, IHubClientLifetime, IHubClient<TDiscriminator>, IHubClient
    {
        private readonly ILog _log;
        private readonly DualCheckLocking _startLock;

        public HubClient(
            IHubConnection hubConnection,
            ILog log,
            DualCheckLocking startLock)
        {
            HubConnection = hubConnection;
            _log = log.For(this);
            _startLock = startLock;

        }

        public IHubConnection HubConnection { get; }
        public Task Stop()
        {
            return HubConnection.StopAsync();
        }

        public async Task Start()
        {
            // This loop only exits once an attempt sees Connected, so while the server stays
            // unreachable the returned task never completes.
            while (!await TryStart().ReturnOnAnyThread())
            {
                _log.This(() => "Retrying connection in a while").Warning().Ignore();
                await Task.Delay(5000).ReturnOnAnyThread();
            }
        }

        private async Task<bool> TryStart()
        {
            try
            {
                await _startLock.ExecuteOnce(() =>
                {
                    var currentState = HubConnection.State;
                    _log.This(() => $"State during executeonce: {currentState}").Information().Ignore();
                    return Task.FromResult(currentState == HubConnectionState.Disconnected);
                }, () => HubConnection.StartAsync());

                var state = HubConnection.State;
                
                _log.This(() => $"State after executeonce: {state}").Information().Ignore();
                // A start that leaves the state Connecting or Reconnecting is treated as a failure
                // and leads to another attempt.
                return state == HubConnectionState.Connected;
            }
            catch (Exception e)
            {
                _log.This(() => "Initial agenthubconnection start failed").Warning()
                    .WithException(e).Ignore();
                return false;
            }
            
        }

        public object[] Params(params object[] parameters)
        {
            return parameters;
        }
        /// <summary>
        /// Without an explicit name, the caller's member name is sent, so Invoke(Params(a, b))
        /// inside a method named SendFoo invokes SendFoo on the hub.
        /// </summary>
        public Task Invoke(object[] parameters, [System.Runtime.CompilerServices.CallerMemberName] string methodname = null)
        {
            return HubConnection.InvokeCoreAsync(methodname, parameters);
        }

        public async ValueTask DisposeAsync()
        {
            await HubConnection.DisposeAsync();
        }
        
    }
}
