/*
 * Saves, removes and selects client connections, and creates, reuses or replaces clients on the
 * local "zero" identity service. Each write goes through a new ConfigStoresWriter for one
 * configuration, then awaits RefreshClients so the configuration reader's Clients list shows the
 * change, and only then is the new entry looked up and selected. Local-client calls sign in with
 * the system credentials for "zero" if they can be read, else with the current connection's
 * credentials when that connection is on "zero". CheckLocalClientConflictAsync reports a
 * same-named local client and whether it already covers a request. ReplaceLocalClientAsync refuses
 * to delete the client that is currently connected.
 */
using Azure;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.App.ViewModels.ViewData;
using Pelsara.IdentityClient;
using Pelsara.IdentityClient.Models;
using Pelsara.IdentityModel.Clients;
using Pelsara.IdentityModel.Clients.Internal;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class ConnectionManagementService : IConnectionManagementService
{
    private readonly IEnvironment _environment;
    /// <summary>
    /// Holds the loaded client list and the current selection; every method here that writes a
    /// store then awaits RefreshClients on it.
    /// </summary>
    private readonly IPelsaraConfigurationReaderService _configurationReader;
    private readonly ILogger<ConnectionManagementService> _logger;

    public ConnectionManagementService(
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        ILogger<ConnectionManagementService> logger)
    {
        _environment = environment;
        _configurationReader = configurationReader;
        _logger = logger;
    }

    /// <summary>
    /// Looks the client up through a ConfigStoresReader before writing, so an unknown id causes no
    /// write.
    /// </summary>
    public async Task SetDefaultAsync(string configuration, string clientId, CancellationToken cancellationToken)
    {
        var reader = new ConfigStoresReader(_environment, configuration);
        var client = reader.GetClientById(clientId);
        // A missing client only logs a warning and returns; the default is unchanged and no
        // refresh takes place.
        if (client is null)
        {
            _logger.LogWarning(
                "Cannot set default: client {ClientId} not found in configuration {Configuration}",
                clientId, configuration);
            return;
        }
        var writer = new ConfigStoresWriter(_environment, configuration);
        writer.SetDefaultClient(client);
        await _configurationReader.RefreshClients(cancellationToken);
    }

    public async Task ClearDefaultAsync(string configuration, CancellationToken cancellationToken)
    {
        // Passing null to SetDefaultClient clears the default for this configuration only.
        var writer = new ConfigStoresWriter(_environment, configuration);
        writer.SetDefaultClient(null);
        await _configurationReader.RefreshClients(cancellationToken);
    }

    public async Task RemoveAsync(string configuration, string clientId, CancellationToken cancellationToken)
    {
        // The current selection is captured before any store write, while CurrentClient still
        // describes the client being removed.
        var current = _configurationReader.CurrentClient;
        var removedWasCurrent = current is not null
            && current.Configuration == configuration
            && current.Id == clientId;
        var writer = new ConfigStoresWriter(_environment, configuration);
        // The default is cleared before the removal, so the store does not keep a default id that
        // names no client.
        if (writer.GetDefaultClientId() == clientId)
        {
            writer.SetDefaultClient(null);
        }
        writer.RemoveClient(clientId);
        await _configurationReader.RefreshClients(cancellationToken);
        if (removedWasCurrent)
        {
            // This only runs when the removed client was the current one; it passes the selection
            // the reader holds after the refresh back to SetCurrentClient.
            _configurationReader.SetCurrentClient(_configurationReader.CurrentClient);
        }
    }

    /// <summary>
    /// Creates a client on the local identity service and stores it under "zero" with no compute
    /// endpoint. Roles stays null unless isSuperAdmin is true. The new client becomes the current
    /// selection if the refresh shows it.
    /// </summary>
    public async Task<PelsaraData.ClientWithConfiguration?> CreateLocalClientAsync(
        string name, bool isSuperAdmin, bool allowIdentityManagement, bool setAsDefault,
        CancellationToken cancellationToken)
    {
        var (clients, identityEndpoint) = GetLocalClientsClient();
        var request = new NewClientRequestBody(name, BuildLocalScopes(allowIdentityManagement))
        {
            Roles = isSuperAdmin ? new List<string> { IdentityScopeCatalog.SuperAdminRoleId } : null,
        };
        var response = await clients.CreateAsync(request, cancellationToken);
        // A response with no body throws, so nothing is stored for a create that returned no
        // client.
        var result = response.Value ?? throw new InvalidOperationException(
            "The identity service did not return the created client.");
        // The issued key is parsed from result.Key and stored as a SecureString. Id and name come
        // from the service's reply.
        PersistClient("zero", result.Id, result.Name,
            PrivateKey.ToSecureString(PrivateKey.ReadString(result.Key)),
            identityEndpoint, null, setAsDefault);
        await _configurationReader.RefreshClients(cancellationToken);
        _logger.LogInformation(
            "Created local pelsara-zero client {ClientId} ({ClientName})", result.Id, result.Name);
        // Returns null when the refreshed list has no entry matching "zero" and the new id.
        return SelectNewClient("zero", result.Id);
    }

    public async Task<LocalClientConflict?> CheckLocalClientConflictAsync(
        string name, bool isSuperAdmin, bool allowIdentityManagement, CancellationToken cancellationToken)
    {
        var (clients, _) = GetLocalClientsClient();
        Client? existing = null;
        // Lists every client and keeps the first whose name matches without regard to case; later
        // matches are never looked at.
        await foreach (var client in clients.ListAsync(cancellationToken))
        {
            if (string.Equals(client.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                existing = client;
                break;
            }
        }
        if (existing is null)
        {
            return null;
        }

        // Null scopes count as an empty list and null roles as not super-admin. Both are compared
        // case-insensitively.
        var existingScopes = existing.AllowedScopes?.ToList() ?? new List<string>();
        var existingSuperAdmin = existing.Roles?.Any(r => string.Equals(
            r, IdentityScopeCatalog.SuperAdminRoleId, StringComparison.OrdinalIgnoreCase)) == true;
        var covered = RequestCovered(existingScopes, existingSuperAdmin,
            BuildLocalScopes(allowIdentityManagement), isSuperAdmin);
        return new LocalClientConflict(existing.Id, existingScopes, existingSuperAdmin,
            covered, IsCurrentLocalConnection(existing.Id));
    }

    /// <summary>
    /// Example: existing ["compute:write"] with no super-admin, requested ["COMPUTE:WRITE"] with no
    /// super-admin gives true. Adding "identity:write" to the request, or asking for super-admin,
    /// gives false. An empty request with no super-admin always gives true.
    /// </summary>
    public static bool RequestCovered(IReadOnlyList<string> existingScopes, bool existingSuperAdmin,
        IReadOnlyList<string> requestedScopes, bool requestedSuperAdmin) =>
        requestedScopes.All(s => existingScopes.Contains(s, StringComparer.OrdinalIgnoreCase))
        && (!requestedSuperAdmin || existingSuperAdmin);

    /// <summary>
    /// The configuration name must match exactly, but the client id is compared case-insensitively.
    /// </summary>
    private bool IsCurrentLocalConnection(string clientId)
    {
        var current = _configurationReader.CurrentClient;
        return current is not null
            && current.Configuration == "zero"
            && string.Equals(current.Id, clientId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the existing client and asks the service for a new key. The stored name is the
    /// caller's name, while the id comes from the reply.
    /// </summary>
    public async Task<PelsaraData.ClientWithConfiguration?> ReuseLocalClientAsync(
        string clientId, string name, bool setAsDefault, CancellationToken cancellationToken)
    {
        var (clients, identityEndpoint) = GetLocalClientsClient();
        var response = await clients.NewKeyAsync(clientId, new NewClientKeyRequestBody(), cancellationToken);
        var result = response.Value ?? throw new InvalidOperationException(
            "The identity service did not return a new client key.");
        PersistClient("zero", result.Id, name,
            PrivateKey.ToSecureString(PrivateKey.ReadString(result.Key)),
            identityEndpoint, null, setAsDefault);
        await _configurationReader.RefreshClients(cancellationToken);
        _logger.LogInformation(
            "Reused local pelsara-zero client {ClientId} (rotated key)", result.Id);
        return SelectNewClient("zero", result.Id);
    }

    public async Task<PelsaraData.ClientWithConfiguration?> ReplaceLocalClientAsync(
        string clientId, string name, bool isSuperAdmin, bool allowIdentityManagement, bool setAsDefault,
        CancellationToken cancellationToken)
    {
        // Checked before anything is deleted, so a refused replace leaves the service unchanged.
        if (IsCurrentLocalConnection(clientId))
        {
            throw new InvalidOperationException(
                "The client you are currently connected as cannot be replaced. Reuse it (rotate its key) instead.");
        }
        var (clients, _) = GetLocalClientsClient();
        // The delete finishes before the create begins. The new client takes its settings from the
        // arguments, not from the deleted client.
        await clients.DeleteAsync(clientId, cancellationToken);
        _logger.LogInformation(
            "Deleted local pelsara-zero client {ClientId} for replacement", clientId);
        return await CreateLocalClientAsync(name, isSuperAdmin, allowIdentityManagement, setAsDefault,
            cancellationToken);
    }

    /// <summary>
    /// false gives ["compute:write"]; true gives ["compute:write", "identity:write"].
    /// </summary>
    private static List<string> BuildLocalScopes(bool allowIdentityManagement)
    {
        var scopes = new List<string> { "compute:write" };
        if (allowIdentityManagement)
        {
            scopes.Add("identity:write");
        }
        return scopes;
    }

    /// <summary>
    /// Builds an identity client for the local pelsara-zero identity endpoint. Uses the
    /// well-known pelsara-zero system credentials (elevated app) and falls back to the
    /// credentials of the currently selected connection when it points at zero.
    /// </summary>
    private (ClientsClient Clients, Uri IdentityEndpoint) GetLocalClientsClient()
    {
        var credentials = GetLocalCreationCredentials();
        // A missing "zero" identity endpoint throws before any client is built.
        var identityEndpoint = new EndpointLookup(_environment).GetEndpoint("identity", "zero")
            ?? throw new InvalidOperationException("Could not find the pelsara-zero identity endpoint.");
        var options = new PelsaraIdentityClientOptions(credentials)
        {
            Diagnostics = { IsDistributedTracingEnabled = true, IsLoggingEnabled = true, IsLoggingContentEnabled = false }
        };
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");
        var factory = new IdentityClientsFactory(options, identityEndpoint);
        return (factory.CreateClientsClient(), identityEndpoint);
    }

    /// <summary>
    /// Tries the system credentials for "zero" first. Any exception from that lookup is logged at
    /// debug level and treated as "not available". Next it tries the current connection's
    /// credentials, but only if that connection belongs to "zero". If neither is found it throws.
    /// </summary>
    private ClientCredentials GetLocalCreationCredentials()
    {
        try
        {
            var systemCredentials = new ClientCredentialsLookup(_environment)
                .GetSystemClientCredentials("zero");
            if (systemCredentials is not null)
            {
                return systemCredentials;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "pelsara-zero system client unavailable (app not elevated?)");
        }

        var current = _configurationReader.CurrentClient;
        if (current is not null && current.Configuration == "zero")
        {
            var currentCredentials = _configurationReader.GetCurrentCredentials();
            if (currentCredentials is not null)
            {
                return currentCredentials;
            }
        }

        throw new InvalidOperationException(
            "No pelsara-zero credentials available. Run the app as administrator, or select an " +
            "pelsara-zero connection that can manage clients.");
    }

    /// <summary>
    /// Always stores the client under the "default" configuration, with both endpoints given by the
    /// caller.
    /// </summary>
    public async Task<PelsaraData.ClientWithConfiguration?> AddProvidedClientAsync(
        string id, string name, string privateKeyPem, Uri identityEndpoint, Uri computeEndpoint, bool setAsDefault,
        CancellationToken cancellationToken)
    {
        // The key is parsed before any write, so a bad PEM throws and leaves the stores untouched.
        var key = ReadPrivateKey(privateKeyPem);
        PersistClient("default", id, name, key, identityEndpoint, computeEndpoint,
            setAsDefault);
        await _configurationReader.RefreshClients(cancellationToken);
        _logger.LogInformation(
            "Added provided client {ClientId} ({ClientName}) to the default configuration", id, name);
        return SelectNewClient("default", id);
    }

    public async Task TryDeleteConnectionClientAsync(
        string configuration, string clientId, CancellationToken cancellationToken)
    {
        try
        {
            // Credentials are found by a key such as "zero;abc" for configuration "zero" and
            // client "abc".
            var credentials = _configurationReader.GetCredentialsByConnectionKey(
                ConnectionScope.Key(configuration, clientId));
            if (credentials is null)
            {
                return; // unknown credentials — cannot authenticate the delete
            }

            var identityEndpoint = new EndpointLookup(_environment).GetEndpoint("identity", configuration);
            if (identityEndpoint is null)
            {
                // With no identity endpoint for this configuration, the delete is skipped without
                // logging.
                return;
            }

            var options = new PelsaraIdentityClientOptions(credentials)
            {
                Diagnostics = { IsDistributedTracingEnabled = true, IsLoggingEnabled = true, IsLoggingContentEnabled = true }
            };
            options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");
            var factory = new IdentityClientsFactory(options, identityEndpoint);
            var clients = factory.CreateClientsClient();
            await clients.DeleteAsync(clientId, cancellationToken);
            _logger.LogInformation("Deleted identity client {ClientId} during connection removal", clientId);
        }
        catch (Exception ex)
        {
            // best-effort: the local removal must not fail if the provider is unreachable
            _logger.LogDebug(ex, "Best-effort delete of identity client {ClientId} failed", clientId);
        }
    }

    public async Task<PelsaraData.ClientWithConfiguration?> AddCurrentConnectionClientAsync(
        string id, string name, string privateKeyPem, bool setAsDefault, CancellationToken cancellationToken)
    {
        // With no current connection, the client goes into "default".
        var configuration = _configurationReader.CurrentClient?.Configuration
            ?? "default";

        var lookup = new EndpointLookup(_environment);
        var identityEndpoint = lookup.GetEndpoint("identity", configuration)
            ?? throw new InvalidOperationException("Could not find the identity endpoint for the current connection.");

        var key = ReadPrivateKey(privateKeyPem);

        // Only non-zero configurations need a compute endpoint; if one is missing, the method
        // throws before any write.
        if (configuration == "zero")
        {
            // pelsara-zero is local; no compute endpoint is stored for it.
            PersistClient("zero", id, name, key, identityEndpoint, null, setAsDefault);
        }
        else
        {
            var computeEndpoint = lookup.GetEndpoint("compute", configuration)
                ?? throw new InvalidOperationException("Could not find the compute endpoint for the current connection.");
            PersistClient(configuration, id, name, key, identityEndpoint, computeEndpoint, setAsDefault);
        }

        await _configurationReader.RefreshClients(cancellationToken);
        _logger.LogInformation(
            "Added client {ClientId} ({ClientName}) to the {Configuration} configuration", id, name, configuration);
        // Unlike the other add paths, this returns the stored entry without making it the current
        // selection.
        return _configurationReader.Clients.FirstOrDefault(c => c.Configuration == configuration && c.Id == id);
    }

    /// <summary>
    /// Writes to one configuration in this order: client, credentials bound to that configuration,
    /// then the optional compute endpoint and default. The compute endpoint is added to the
    /// configuration rather than to the client.
    /// </summary>
    private void PersistClient(string configuration, string id, string name, System.Security.SecureString key,
        Uri identityProvider, Uri? computeEndpoint, bool setAsDefault)
    {
        var writer = new ConfigStoresWriter(_environment, configuration);
        var clientData = new ClientData(id, name);
        writer.AddClient(clientData);
        writer.AddClientCredentials(new ClientCredentials(id, key, identityProvider, configuration));
        if (computeEndpoint is not null)
        {
            writer.AddEndpoint("compute", computeEndpoint);
        }
        if (setAsDefault)
        {
            writer.SetDefaultClient(clientData);
        }
    }

    /// <summary>
    /// Any parse or conversion failure becomes an InvalidOperationException that keeps the original
    /// exception as its inner exception.
    /// </summary>
    private static System.Security.SecureString ReadPrivateKey(string privateKeyPem)
    {
        try
        {
            return PrivateKey.ToSecureString(PrivateKey.ReadString(privateKeyPem));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "The private key could not be read. Paste the PKCS#1 PEM private key exactly as it was issued.", ex);
        }
    }

    /// <summary>
    /// Finds the entry by exact configuration and id. It selects that entry if found; otherwise it
    /// returns null and leaves the current selection as it was.
    /// </summary>
    private PelsaraData.ClientWithConfiguration? SelectNewClient(string configuration, string id)
    {
        var entry = _configurationReader.Clients.FirstOrDefault(c => c.Configuration == configuration && c.Id == id);
        if (entry is not null)
        {
            _configurationReader.SetCurrentClient(entry);
        }
        return entry;
    }
}
