/*
 * Starts gene-removing operations on the compute service and registers each returned operation
 * with the operation monitor. Every call rebuilds a client factory from the current credentials,
 * so a change of account takes effect immediately. Tracking is keyed by the connection scope of
 * those credentials.
 */
using Pelsara.ClientRuntime.Configuration;

using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using IdentityEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

public class GeneOperationService : IGeneOperationService
{
    IPelsaraConfigurationReaderService _configurationReaderService;
    IOperationMonitorService _operationMonitorService;
    IdentityEnvironment _environment;

    public GeneOperationService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        ILogger logger,
        IdentityEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _operationMonitorService = operationMonitorService;
        _environment = environment;
    }

    /// <summary>
    /// Throws when no credentials are configured or the service returns no operation.
    /// </summary>
    public async Task<Operation> CleanupUnusedGenes()
    {

        var factory = GetClientsFactory()
                      ?? throw new InvalidOperationException("No valid client configuration available");

        var genesClient = factory.CreateGenesClient();
        var response = await genesClient.CleanupAsync();

        // Credentials are read again here for the tracking key; when they are absent, the
        // operation is returned but not tracked.
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is not null && response.Value is not null)
            _operationMonitorService.TrackOperation(response.Value.Id, ConnectionScope.Key(credentials));

        // The null check comes after tracking, so an untracked null still raises instead of
        // returning.
        return response.Value ?? throw new InvalidOperationException("Cleanup operation returned null");
    }

    public async Task<Operation> DeleteGene(string geneId)
    {
        var factory = GetClientsFactory()
                      ?? throw new InvalidOperationException("No valid client configuration available");

        var genesClient = factory.CreateGenesClient();
        // The id goes to the service as given; no local validation happens here.
        var response = await genesClient.DeleteAsync(geneId);


        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is not null && response.Value is not null)
            _operationMonitorService.TrackOperation(response.Value.Id, ConnectionScope.Key(credentials));


        return response.Value ?? throw new InvalidOperationException("Delete operation returned null");
    }

    /// <summary>
    /// Returns null when no credentials exist, letting each caller choose its own error.
    /// </summary>
    private ComputeClientsFactory? GetClientsFactory()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is null)
            return null;

        // Diagnostics are configured for tracing, logging and request/response content logging.
        var options = new PelsaraComputeClientOptions(
            credentials: credentials,
            version: PelsaraComputeClientOptions.ServiceVersion.V1_0)
        {
            Diagnostics =
            {
                IsDistributedTracingEnabled = true,
                IsLoggingEnabled = true,
                IsLoggingContentEnabled = true,
            }
        };

        // Adds this response header to the logged header names so its value shows in the client's
        // logs.
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        // Looks up the "compute" endpoint for the environment and the credentials' configuration.
        var serviceEndpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);
        return new ComputeClientsFactory(options, serviceEndpoint);
    }
}
