/*
 * Starts, stops and deletes catlets through the compute API using the current credentials, and
 * hands each returned operation to the operation monitor so that its progress can be followed.
 * Each public method first gets a fresh client factory from GetClientsFactory, which reads the
 * current credentials, enables diagnostics and resolves the "compute" endpoint for the
 * environment. After the request, the methods read the credentials again to build the connection
 * scope key used for tracking. Apart from the injected services, no state is kept between calls,
 * so a change of credentials takes effect on the next operation.
 */
using System;
using System.Threading.Tasks;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// High-level, Azure SDK-based catlet lifecycle operations (start, stop, delete).
/// </summary>
public class CatletOperationService : ICatletOperationService
{
    /// <summary>
    /// Supplies the current credentials twice per operation: once to build the client and once for
    /// the scope key sent with each tracked operation.
    /// </summary>
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    /// <summary>
    /// Receives the id of every operation returned, so that pending operations can be looked up
    /// later by scope key.
    /// </summary>
    private readonly IOperationMonitorService _operationMonitorService;
    private readonly IEnvironment _environment;

    public CatletOperationService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        ILogger<CatletOperationService> logger,
        IEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _operationMonitorService = operationMonitorService;
        _environment = environment;
    }

    /// <summary>
    /// Throws InvalidOperationException before any request when no credentials are current, and
    /// again after the request when the response carries no operation.
    /// </summary>
    public async Task<Operation> StartCatlet(string catletId)
    {
        var factory = GetClientsFactory();
        if (factory == null)
        {
            throw new InvalidOperationException("No valid client configuration available");
        }

        var response = await factory.CreateCatletsClient().StartAsync(catletId);
        // If the credentials have disappeared by this point, the operation is still returned but
        // is not tracked.
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials != null && response.Value != null)
        {
            // The key groups the pending operation with the connection it was started from;
            // readers look up pending operations by such a key.
            _operationMonitorService.TrackOperation(response.Value.Id, ConnectionScope.Key(credentials));
        }

        return response.Value ?? throw new InvalidOperationException("Start operation returned null");
    }

    public async Task<Operation> StopCatlet(string catletId, CatletStopMode stopMode)
    {
        var factory = GetClientsFactory();
        if (factory == null)
        {
            throw new InvalidOperationException("No valid client configuration available");
        }

        var client = factory.CreateCatletsClient();
        // The stop mode travels in the request body rather than in the catlet id argument.
        var body = new StopCatletRequestBody(stopMode);
        var response = await client.StopAsync(catletId, body);

        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials != null && response.Value != null)
        {
            _operationMonitorService.TrackOperation(response.Value.Id, ConnectionScope.Key(credentials));
        }

        return response.Value ?? throw new InvalidOperationException("Stop operation returned null");
    }

    public async Task<Operation> DeleteCatlet(string catletId)
    {
        var factory = GetClientsFactory();
        if (factory == null)
        {
            throw new InvalidOperationException("No valid client configuration available");
        }

        var response = await factory.CreateCatletsClient().DeleteAsync(catletId);
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials != null && response.Value != null)
        {
            _operationMonitorService.TrackOperation(response.Value.Id, ConnectionScope.Key(credentials));
        }

        return response.Value ?? throw new InvalidOperationException("Delete operation returned null");
    }

    /// <summary>
    /// Returns null only when no credentials are current, and each public method turns that null
    /// into an InvalidOperationException. A new factory is built for every call, so no client
    /// outlives a credentials change.
    /// </summary>
    private ComputeClientsFactory? GetClientsFactory()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials == null)
            return null;

        var options = new PelsaraComputeClientOptions(
            credentials,
            PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview);

        // Tracing, logging and content logging are all switched on, and the api-supported-versions
        // header is added to the headers that are logged.
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        // The endpoint is looked up by the service name "compute" in the credentials'
        // configuration, resolved against the injected environment.
        var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);

        return new ComputeClientsFactory(options, endpoint);
    }
}
