/*
 * Builds compute clients from the current credentials to create and update catlets, and hands each
 * returned operation to the operation monitor. Deploying first checks the service's API version.
 * It then asks the service to populate the config's variables as a server-side operation and waits
 * for it. The caller's values are applied to the resolved list before the create request is sent.
 * Updating strips fodder and variables and sends the config directly. Every public call builds a
 * fresh client factory and throws InvalidOperationException when no credentials are current.
 */
using Azure;
using Pelsara.App.Extensions;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Variables;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;
using OperationModel = Pelsara.ComputeClient.Models.Operation;

namespace Pelsara.App.Services;

public class CatletDeploymentService : ICatletDeploymentService
{
    private IPelsaraConfigurationReaderService _configurationReaderService;
    private IOperationMonitorService _operationMonitorService;
    /// <summary>
    /// Used only to look up the compute endpoint for the current configuration.
    /// </summary>
    private IEnvironment _env;

    public CatletDeploymentService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        ILogger<CatletDeploymentService> logger,
        IEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _operationMonitorService = operationMonitorService;
        _env = environment;
    }

    /// <summary>
    /// Returns the service-resolved variables without deploying; DeployCatlet resolves the same
    /// config again rather than reusing this result.
    /// </summary>
    public async Task<VariableConfig[]> GetDeploymentVariables(
        CatletConfig config,
        CancellationToken cancellationToken)
    {
        var clientsFactory = GetClientsFactory()
                             ?? throw new InvalidOperationException("No valid client configuration available");

        // The version is checked before any catlet call, so an older service fails with the
        // upgrade message instead of failing on the populate request.
        await EnsureVariablesSupported(clientsFactory, cancellationToken);

        var client = clientsFactory.CreateCatletsClient();
        var opClient = clientsFactory.CreateOperationsClient();
        return await PopulateVariables(client, opClient, config, cancellationToken);
    }

    public async Task<OperationModel> DeployCatlet(
        CatletConfig config,
        IReadOnlyDictionary<string, string> variableValues,
        CancellationToken cancellationToken)
    {

        var clientsFactory = GetClientsFactory()
                             ?? throw new InvalidOperationException("No valid client configuration available");

        await EnsureVariablesSupported(clientsFactory, cancellationToken);

        var client = clientsFactory.CreateCatletsClient();

        var opClient = clientsFactory.CreateOperationsClient();

        var resolvedVariables = await PopulateVariables(client, opClient, config, cancellationToken);
        // When the service resolves no variables, the caller's values are ignored and
        // config.Variables keeps its previous content.
        if (resolvedVariables.Length > 0)
        {
            // Runs the resolved list and caller values through ApplyAndValidate, then writes the
            // list into the caller's config object, which is serialized next.
            CatletVariableValidation.ApplyAndValidate(resolvedVariables, variableValues);
            config.Variables = resolvedVariables;
        }

        var body = new Pelsara.ComputeClient.Models.NewCatletRequest(CatletConfigJsonSerializer.SerializeToElement(config))
        {
            CorrelationId = Guid.NewGuid(),
        };
        var response = await client.CreateAsync(body, cancellationToken);

        // Tracking runs before the null check; TrackOperation skips a null operation, so a null
        // response is never tracked and then throws.
        TrackOperation(response.Value);

        return response.Value ?? throw new InvalidOperationException("Create operation returned null");
    }

    private static async Task<VariableConfig[]> PopulateVariables(
        CatletsClient client,
        OperationsClient opClient,
        CatletConfig config,
        CancellationToken cancellationToken)
    {
        var body = new Pelsara.ComputeClient.Models.PopulateCatletConfigVariablesRequest(
            CatletConfigJsonSerializer.SerializeToElement(config))
        {
            CorrelationId = Guid.NewGuid(),
        };

        // Population runs as a server operation; the callback captures the operation's status
        // message so a missing result can throw with it, or with the default text when it is null.
        var operation = await client.PopulateConfigVariablesAsync(body, cancellationToken);

        string? errorMessage = null;
        var result = await operation.WaitForCompletionAsync<Pelsara.ComputeClient.Models.CatletConfigOperationResult>(
            opClient, cancellationToken,
            (op) => { errorMessage = op.StatusMessage; });

        if (result == null)
            throw new InvalidOperationException(errorMessage ?? "Failed to resolve catlet variables.");

        var resolved = CatletConfigJsonSerializer.Deserialize(result.Configuration);
        // A config with no variables becomes an empty array, so callers can rely on Length.
        return resolved.Variables ?? Array.Empty<VariableConfig>();
    }

    public async Task<OperationModel> UpdateCatlet(
        string catletId,
        CatletConfig config,
        CancellationToken cancellationToken)
    {
        var clientsFactory = GetClientsFactory();
        if (clientsFactory == null)
        {
            throw new InvalidOperationException("No valid client configuration available");
        }

        // Mutates the caller's config so the update request carries neither fodder nor variables.
        config.Fodder = null;
        config.Variables = null;

        var client = clientsFactory.CreateCatletsClient();

        var body = new Pelsara.ComputeClient.Models.UpdateCatletRequestBody(CatletConfigJsonSerializer.SerializeToElement(config))
        {
            CorrelationId = Guid.NewGuid(),
        };
        // Unlike DeployCatlet, no version check is made before updating.
        var response = await client.UpdateAsync(catletId, body, cancellationToken);

        TrackOperation(response.Value);

        return response.Value ?? throw new InvalidOperationException("Update operation returned null");
    }

    private async Task EnsureVariablesSupported(ComputeClientsFactory clientsFactory, CancellationToken cancellationToken)
    {
        // Only major version 1 with minor 1 or higher passes: 1.1 and 1.4 pass, while 1.0 and 2.0
        // throw.
        int major;
        int minor;
        try
        {
            var versionClient = clientsFactory.CreateVersionClient();
            var response = await versionClient.GetAsync(cancellationToken);
            var latest = response.Value.LatestVersion;
            major = latest.Major;
            minor = latest.Minor;
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // A 404 from the version endpoint is treated as version 1.0, which fails the check
            // below; other request failures propagate.
            major = 1;
            minor = 0;
        }

        if (major == 1 && minor >= 1)
        {
            return;
        }

        throw new InvalidOperationException(
            "Deploying catlets from the app requires a newer version of pelsara-zero. " +
            "Please update pelsara-zero to deploy catlets with variables.");
    }

    private void TrackOperation(OperationModel? operation)
    {
        // Operations are tracked under the scope key of the current credentials; without
        // credentials, nothing is tracked.
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials != null && operation != null)
        {
            _operationMonitorService.TrackOperation(operation.Id, ConnectionScope.Key(credentials));
        }
    }
    
    private ComputeClientsFactory? GetClientsFactory()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials == null)
        {
            return null;
        }

        var options = new PelsaraComputeClientOptions(credentials, PelsaraComputeClientOptions.ServiceVersion.Initial);

        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        // Request and response bodies stay out of the logs, while the api-supported-versions
        // header is added to the logged headers.
        options.Diagnostics.IsLoggingContentEnabled = false;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var lookup = new EndpointLookup(_env);
        // The "compute" endpoint comes from the environment and the credentials' configuration, so
        // a change of credentials can change the target service.
        var endpoint = lookup.GetEndpoint("compute", credentials.Configuration);

        return new ComputeClientsFactory(options, endpoint);
    }
}
