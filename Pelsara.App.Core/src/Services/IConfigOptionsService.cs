/*
 * Reads config options through a caller-given clients factory; the result may be null.
 */
using Pelsara.ComputeClient;

namespace Pelsara.App.Services;

public interface IConfigOptionsService
{
    Task<ConfigOptions?> GetConfigOptionsAsync(ComputeClientsFactory clientsFactory,
        CancellationToken cancellationToken = default);
}
