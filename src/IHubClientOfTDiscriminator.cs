/*
 * The typed client that SignalRServiceBuilder registers for callers: invokes the hub method named
 * after the calling member.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lantenix.Common.SignalR
{
    public interface IHubClient<TDiscriminator> : IHubClient
    {
        object[] Params(params object[] parameters);

        Task Invoke(object[] parameters, [CallerMemberName] string methodname = null);
    }
}
