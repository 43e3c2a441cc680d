/*
 * Exposes locally loaded genes and an auth-failure flag; RefreshLocalGenes reloads them.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Services;

public interface IGeneReaderService
{
    IEnumerable<ObservableGene> LocalGenes { get; }
    bool ClientAuthFailed { get; }
    Task RefreshLocalGenes(CancellationToken cancellationToken);
}
