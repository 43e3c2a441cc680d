/*
 * Cached or freshly collected system information, an internet check, a settable pending-restart
 * flag, and SetSystemInfo to replace the cache.
 */
namespace Pelsara.App.Services;

public interface ISystemInfoService
{
    ValueTask<SystemInfo> GetCachedSystemInfo(CancellationToken cancellationToken = default);
    ValueTask<SystemInfo> UpdateSystemInformation(CancellationToken cancellationToken);
    bool HasInternetConnection();
    bool PendingRestart { get; set; }
    void SetSystemInfo(SystemInfo systemInfo);
}
