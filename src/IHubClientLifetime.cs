/*
 * Start and stop hooks that UseLantenixSignalR calls when the application starts and stops.
 */
using System.Threading.Tasks;

namespace Lantenix.Common.SignalR
{
    public interface IHubClientLifetime
    {
        Task Stop();
        Task Start();
    }
}
