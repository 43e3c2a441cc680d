/*
 * Creates, updates, deletes, deploys and validates catlet specifications through the compute API.
 * Each public method builds a new specifications client from the credentials current at that
 * moment, sends one request, and reads the operation from the response. Create, update, delete and
 * deploy then pass that operation to Track, which registers its id with the operation monitor
 * under the connection's scope key. Validate returns its operation directly, so it is never
 * registered. The only state the class holds is its injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Messages;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using CommunityToolkit.Mvvm.Messaging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Creates catlet specifications: POSTs the specification to the compute API,
/// then registers the returned operation with <see cref="IOperationMonitorService"/>.
/// </summary>
public class CatletSpecificationOperationService : ICatletSpecificationOperationService
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly IOperationMonitorService _operationMonitorService;
    private readonly IEnvironment _environment;

    public CatletSpecificationOperationService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        ILogger<CatletSpecificationOperationService> logger,
        IEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _operationMonitorService = operationMonitorService;
        _environment = environment;
    }

    /// <summary>
    /// The `!` on the result is only a formality, because Track throws instead of returning null.
    /// Each call gets a new correlation id.
    /// </summary>
    public async Task<Operation> CreateAsync(
        Guid projectId,
        string content,
        string contentType,
        IEnumerable<string>? architectures,
        string? comment,
        CancellationToken cancellationToken)
    {
        var client = GetClient();
        var request = new NewCatletSpecificationRequest(projectId,
            new CatletSpecificationConfig(contentType, content))
        {
            CorrelationId = Guid.NewGuid(),
            Comment = comment,
        };

        // The sequence is enumerated once into a list. When it is null or empty, Architectures
        // stays unset on the request instead of being sent as an empty list.
        var architectureList = architectures?.ToList();
        if (architectureList is { Count: > 0 })
            request.Architectures = architectureList;

        var response = await client.CreateAsync(request, cancellationToken);
        return Track(response.Value)!;
    }

    /// <summary>
    /// The response value is returned without Track, so a null result reaches the caller and the
    /// operation is not registered with the monitor.
    /// </summary>
    public async Task<Operation?> ValidateAsync(
        string content,
        string contentType,
        IEnumerable<string>? architectures,
        CancellationToken cancellationToken)
    {
        var client = GetClient();
        var request = new ValidateSpecificationRequest(
            new CatletSpecificationConfig(contentType, content))
        {
            CorrelationId = Guid.NewGuid(),
        };

        var architectureList = architectures?.ToList();
        if (architectureList is { Count: > 0 })
            request.Architectures = architectureList;

        var response = await client.ValidateAsync(request, cancellationToken);
        return response.Value;
    }

    public async Task<Operation> UpdateAsync(
        string specificationId,
        string content,
        string contentType,
        IEnumerable<string>? architectures,
        string? comment,
        CancellationToken cancellationToken)
    {
        var client = GetClient();
        var request = new UpdateCatletSpecificationRequestBody(
            new CatletSpecificationConfig(contentType, content))
        {
            CorrelationId = Guid.NewGuid(),
            Comment = comment,
        };

        var architectureList = architectures?.ToList();
        if (architectureList is { Count: > 0 })
            request.Architectures = architectureList;

        // The specification id travels in the call rather than in the body, which holds only the
        // new config, the comment and the architectures.
        var response = await client.UpdateAsync(specificationId, request, cancellationToken);
        return Track(response.Value)!;
    }

    public async Task<Operation> DeleteAsync(
        string specificationId,
        bool deleteCatlet,
        CancellationToken cancellationToken)
    {
        var client = GetClient();
        var request = new DeleteCatletSpecificationRequestBody
        {
            DeleteCatlet = deleteCatlet,
        };

        var response = await client.DeleteAsync(specificationId, request, cancellationToken);
        return Track(response.Value)!;
    }

    public async Task<Operation> DeployAsync(
        string specificationId,
        string versionId,
        string architecture,
        string environment,
        bool redeploy,
        IReadOnlyDictionary<string, string> variables,
        CancellationToken cancellationToken)
    {
        var client = GetClient();
        // The variables are copied into a new dictionary, so later changes to the caller's map do
        // not alter the request body.
        var request = new DeployCatletSpecificationRequestBody(
            new Dictionary<string, string>(variables))
        {
            Architecture = string.IsNullOrWhiteSpace(architecture) ? null : architecture,
            Environment = string.IsNullOrWhiteSpace(environment)
                          || environment.Trim().Equals("default", StringComparison.OrdinalIgnoreCase)
                ? null
                : environment.Trim(),
            Redeploy = redeploy,
        };

        var response = await client.DeployAsync(specificationId, versionId, request, cancellationToken);
        return Track(response.Value)!;
    }

    /// <summary>
    /// Register the long-running operation with the global monitor under the current
    /// connection scope.
    /// </summary>
    private Operation Track(Operation? operation)
    {
        if (operation is null)
            throw new InvalidOperationException("Catlet specification operation returned null");

        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is not null)
            _operationMonitorService.TrackOperation(operation.Id, ConnectionScope.Key(credentials));

        return operation;
    }

    /// <summary>
    /// Throws InvalidOperationException before any request is made when there are no current
    /// credentials. Otherwise it builds a new client for every call, with tracing and logging
    /// enabled, request and response content logging on, and the api-supported-versions header
    /// added to the logged headers. The compute endpoint is looked up by name from the credentials'
    /// configuration.
    /// </summary>
    private CatletSpecificationsClient GetClient()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials()
                          ?? throw new InvalidOperationException("No valid client configuration available");

        var options = new PelsaraComputeClientOptions(credentials,
            PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview);
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);
        var clientFactory = new ComputeClientsFactory(options, endpoint);
        return clientFactory.CreateCatletSpecificationsClient();
    }
}
