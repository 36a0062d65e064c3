/*
 * Turns every call on a generated hub-method proxy into a hub invocation named after the called
 * method, passing its arguments unchanged.
 */
using Castle.DynamicProxy;

namespace Lantenix.Common.SignalR
{
    public class HubMethodInvocator : IInterceptor
    {
        private readonly IHubClient _hubClient;

        public HubMethodInvocator(IHubClient hubClient)
        {
            _hubClient = hubClient;
        }

        public void Intercept(IInvocation invocation)
        {
            invocation.ReturnValue = _hubClient.HubConnection.InvokeCoreAsync(invocation.Method.Name, invocation.Arguments);
        }
    }
}
