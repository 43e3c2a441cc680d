/*
 * Performs write operations against the identity service's client API: it creates, updates and
 * deletes clients, issues new keys, and reports the endpoints of the active connection. Every
 * operation resolves the current credentials and the identity endpoint again through
 * GetClientsClient, so no client object is kept between calls and a switch of connection takes
 * effect on the next call. Missing credentials, a missing endpoint or an empty response body all
 * surface as InvalidOperationException. GetCurrentEndpoints instead falls back to empty strings.
 * Each successful change is logged with the client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Pelsara.App.Services;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.IdentityClient;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public record LocalClientConflict(string ClientId, IReadOnlyList<string> ExistingScopes, bool ExistingSuperAdmin,
    bool IsCompatible, bool IsCurrentConnection);

public class IdentityClientOperationService : IIdentityClientOperationService
{
    /// <summary>
    /// Source of the active connection's credentials and configuration, read again on every call.
    /// </summary>
    private IPelsaraConfigurationReaderService _configurationReaderService;
    private ILogger _logger;
    private IEnvironment _environment;

    public IdentityClientOperationService(IPelsaraConfigurationReaderService configurationReaderService,
        ILogger logger,
        IEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _environment = environment;
    }

    /// <summary>
    /// Builds a ClientsClient for the current connection and throws rather than returning null, so
    /// callers need no null check and a missing connection stops the operation before any request
    /// is sent.
    /// </summary>
    private ClientsClient GetClientsClient()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials()
                          ?? throw new InvalidOperationException("No valid client configuration available");

        var lookup = new EndpointLookup(_environment);
        var identityEndpoint = lookup.GetEndpoint("identity", credentials.Configuration)
                               ?? throw new InvalidOperationException(
                                   "Could not find the identity endpoint for the current connection.");

        var options = new PelsaraIdentityClientOptions(credentials);
        // Content logging is off, so request and response bodies, including any returned client
        // secret, stay out of the Azure.Core diagnostics output.
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = false;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        return new IdentityClientsFactory(options, identityEndpoint).CreateClientsClient();
    }

    public async Task<IdentityClient.Models.ClientWithSecret> CreateClient(
        string name, IReadOnlyList<string> scopes, bool isSuperAdmin, CancellationToken cancellationToken)
    {
        var client = GetClientsClient();

        // Scopes are copied into a new list for the request body. Roles holds exactly the
        // super-admin role id when isSuperAdmin is set and an empty list otherwise, so a plain
        // client is sent with no roles rather than a null value.
        var request = new IdentityClient.Models.NewClientRequestBody(name, scopes.ToList())
        {
            Roles = isSuperAdmin
                ? new List<string> { IdentityScopeCatalog.SuperAdminRoleId }
                : new List<string>()
        };

        // Value is the deserialized response body; a null body becomes an exception, so callers
        // always receive a client together with its secret.
        var created = (await client.CreateAsync(request, cancellationToken)).Value
                      ?? throw new InvalidOperationException(
                          "The identity service did not return the created client.");

        _logger.LogInformation("Created identity client {ClientId} ({ClientName})", created.Id, created.Name);
        return created;
    }

    public async Task<IdentityClient.Models.Client> UpdateClient(
        string id, string name, IReadOnlyList<string> scopes, CancellationToken cancellationToken)
    {
        var client = GetClientsClient();

        // Unlike the create body, the update body carries only name and scopes and has no roles
        // field.
        var request = new IdentityClient.Models.UpdateClientRequestBody(name, scopes.ToList());
        var updated = (await client.UpdateAsync(id, request, cancellationToken)).Value
                      ?? throw new InvalidOperationException(
                          "The identity service did not return the updated client.");

        _logger.LogInformation("Updated identity client {ClientId} ({ClientName})", updated.Id, updated.Name);
        return updated;
    }

    public async Task DeleteClient(string id, CancellationToken cancellationToken)
    {
        // DeleteAsync returns no body to check; the log line is written only after the call
        // completes without throwing.
        await GetClientsClient().DeleteAsync(id, cancellationToken);
        _logger.LogInformation("Deleted identity client {ClientId}", id);
    }

    public async Task<IdentityClient.Models.ClientWithSecret> RotateKey(string id, CancellationToken cancellationToken)
    {
        // An empty NewClientKeyRequestBody is sent, and the result is a ClientWithSecret, so the
        // new secret reaches the caller only through this return value.
        var result = (await GetClientsClient().NewKeyAsync(id, new IdentityClient.Models.NewClientKeyRequestBody(),
                cancellationToken)).Value
                     ?? throw new InvalidOperationException("The identity service did not return a new client key.");

        _logger.LogInformation("Rotated key for identity client {ClientId}", id);
        return result;
    }

    /// <summary>
    /// Unlike the other members, this never throws for a missing connection. It returns empty
    /// strings for both endpoints when there are no credentials, and an empty string for either
    /// endpoint the lookup cannot find.
    /// </summary>
    public ConnectionEndpoints GetCurrentEndpoints()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is null)
            return new ConnectionEndpoints("", "");

        var lookup = new EndpointLookup(_environment);
        return new ConnectionEndpoints(
            lookup.GetEndpoint("identity", credentials.Configuration)?.ToString() ?? "",
            lookup.GetEndpoint("compute", credentials.Configuration)?.ToString() ?? "");
    }
}

public interface IIdentityClientOperationService
{
    Task<IdentityClient.Models.ClientWithSecret> CreateClient(
        string name, IReadOnlyList<string> scopes, bool isSuperAdmin, CancellationToken cancellationToken);

    Task<IdentityClient.Models.Client> UpdateClient(
        string id, string name, IReadOnlyList<string> scopes, CancellationToken cancellationToken);

    Task DeleteClient(string id, CancellationToken cancellationToken);
    Task<IdentityClient.Models.ClientWithSecret> RotateKey(string id, CancellationToken cancellationToken);
    ConnectionEndpoints GetCurrentEndpoints();
}
