/*
 * Exposes loaded identity clients and an auth-failure flag; RefreshClients reloads them.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Services;

public interface IIdentityClientReaderService
{
    IEnumerable<ObservableIdentityClient> Clients { get; }
    bool ClientAuthFailed { get; }
    Task RefreshClients(CancellationToken cancellationToken);
}
