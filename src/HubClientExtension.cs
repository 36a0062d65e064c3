/*
 * Binds every public method of a handler type to the hub connection, so an incoming call with the
 * same name is routed to the handler instance by reflection.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Lantenix.Common.ExtensionMethods;

namespace Lantenix.Common.SignalR
{
    public static class HubClientExtension
    {
        private static readonly object _state = new object();

        public static T Callback<T, TMethodsHandledByClient>(this T hubClient, TMethodsHandledByClient callbackInstance) where T : IHubClient
        {
            return hubClient.With(() =>
            {
                typeof(TMethodsHandledByClient).GetMethods().ForEach(methodInfo =>
                {
                    var parameterTypes = methodInfo.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
                    hubClient.HubConnection.On(methodInfo.Name, parameterTypes, async (parameters, state) =>
                    {
                        // A handler that returns void or null is treated as already completed; a
                        // non-null return that is not a Task throws an invalid cast.
                        await (Task)(methodInfo.Invoke(callbackInstance, parameters) ?? Task.CompletedTask);
                    }, _state);
                });

            });
        }
    }
}
