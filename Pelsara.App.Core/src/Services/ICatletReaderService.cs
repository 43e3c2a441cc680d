/*
 * Exposes the loaded catlets and an auth-failure flag; RefreshCatlets reloads them.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Services;

public interface ICatletReaderService
{
    IEnumerable<ObservableCatlet> Catlets { get; }
    bool ClientAuthFailed { get; }
    Task RefreshCatlets(CancellationToken cancellationToken);
}
