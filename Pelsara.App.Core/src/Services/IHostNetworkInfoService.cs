/*
 * Returns the host's network information, with cancellation.
 */
namespace Pelsara.App.Services;

public interface IHostNetworkInfoService
{
    Task<HostNetworkInfo> GetHostNetworkInfo(CancellationToken cancellationToken);
}
