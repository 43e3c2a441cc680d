/*
 * Holds the known clients and the current one, and RefreshClients reloads the list. Credentials
 * come either for the current client or by connection key, and either result may be null.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.App.Services;

public interface IPelsaraConfigurationReaderService
{
    ClientWithConfiguration? CurrentClient { get; }
    IEnumerable<ClientWithConfiguration> Clients { get; }
    ValueTask RefreshClients(CancellationToken cancellationToken);
    void SetCurrentClient(ClientWithConfiguration? client);
    ClientCredentials? GetCurrentCredentials();
    ClientCredentials? GetCredentialsByConnectionKey(string connectionKey);
}
