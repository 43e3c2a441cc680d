/*
 * Exposes loaded virtual disks and an auth-failure flag; RefreshVirtualDisks reloads them.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Services;

public interface IVirtualDiskReaderService
{
    IEnumerable<ObservableVirtualDisk> VirtualDisks { get; }
    bool ClientAuthFailed { get; }
    Task RefreshVirtualDisks(CancellationToken cancellationToken);
}
