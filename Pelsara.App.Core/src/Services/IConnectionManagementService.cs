/*
 * Manages stored client connections for each configuration: setting or clearing the default,
 * removing clients, and creating or adding them. Local clients can be checked for a conflict
 * before they are created, reused or replaced. Every call that creates or adds a client returns it
 * with its configuration, or null.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Services;

public interface IConnectionManagementService
{
    Task SetDefaultAsync(string configuration, string clientId, CancellationToken cancellationToken);
    Task ClearDefaultAsync(string configuration, CancellationToken cancellationToken);
    Task RemoveAsync(string configuration, string clientId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same configuration and client id as RemoveAsync.
    /// </summary>
    Task TryDeleteConnectionClientAsync(string configuration, string clientId, CancellationToken cancellationToken);

    Task<ClientWithConfiguration?> CreateLocalClientAsync(string name, bool isSuperAdmin,
        bool allowIdentityManagement, bool setAsDefault, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same name and rights flags as CreateLocalClientAsync, so it can be asked before
    /// creating.
    /// </summary>
    Task<LocalClientConflict?> CheckLocalClientConflictAsync(string name, bool isSuperAdmin,
        bool allowIdentityManagement, CancellationToken cancellationToken);

    /// <summary>
    /// Reuse keeps an existing client id and takes only a new name and the default flag.
    /// </summary>
    Task<ClientWithConfiguration?> ReuseLocalClientAsync(string clientId, string name, bool setAsDefault,
        CancellationToken cancellationToken);

    /// <summary>
    /// Replace takes the existing client id together with the full set of creation arguments.
    /// </summary>
    Task<ClientWithConfiguration?> ReplaceLocalClientAsync(string clientId, string name, bool isSuperAdmin,
        bool allowIdentityManagement, bool setAsDefault, CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes both endpoints and a PEM private key from the caller.
    /// </summary>
    Task<ClientWithConfiguration?> AddProvidedClientAsync(string id, string name, string privateKeyPem,
        Uri identityEndpoint, Uri computeEndpoint, bool setAsDefault, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same key and id as AddProvidedClientAsync but no endpoints.
    /// </summary>
    Task<ClientWithConfiguration?> AddCurrentConnectionClientAsync(string id, string name, string privateKeyPem,
        bool setAsDefault, CancellationToken cancellationToken);
}
