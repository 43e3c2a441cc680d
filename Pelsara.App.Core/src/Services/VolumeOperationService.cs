/*
 * Builds a new VirtualDisksClient for every call from whatever credentials are current, sends one
 * create or delete request, and passes the returned operation to Track. Credentials are read twice
 * per call, once in GetDisksClient and again in Track, so each step follows the connection that is
 * active at that moment. Nothing is cached between calls.
 */
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using IdentityEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

/// <summary>
/// Starts virtual disk creation and deletion on the compute API and registers the returned
/// operation with the monitor under the current connection scope.
/// </summary>
public class VolumeOperationService : IVolumeOperationService
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly IOperationMonitorService _operationMonitorService;
    private readonly IdentityEnvironment _environment;

    public VolumeOperationService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        IdentityEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _operationMonitorService = operationMonitorService;
        _environment = environment;
    }

    public async Task<Operation> DeleteVirtualDisk(string diskId)
    {
        // GetDisksClient throws before the request when no credentials exist. A null Value in the
        // response passes through Track unchanged and is turned into the exception here.
        var response = await GetDisksClient().DeleteAsync(diskId);
        return Track(response.Value) ?? throw new InvalidOperationException("Delete operation returned null");
    }

    public async Task<Operation> CreateVirtualDisk(string projectId, string name, string location, int size,
        string environment, string store)
    {
        // Guid.Parse throws a FormatException for a project id that is not a GUID, before any
        // client is built. A blank or whitespace-only environment or store becomes null, so the
        // request leaves that property unset instead of sending spaces.
        var request = new NewVirtualDiskRequest(Guid.Parse(projectId), name, location, size)
        {
            Environment = string.IsNullOrWhiteSpace(environment) ? null : environment,
            Store = string.IsNullOrWhiteSpace(store) ? null : store,
        };

        var response = await GetDisksClient().CreateAsync(request);
        return Track(response.Value) ?? throw new InvalidOperationException("Create operation returned null");
    }

    private Operation? Track(Operation? operation)
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        // If the credentials are gone by now, the operation is still returned but is not
        // registered with the monitor. A null operation comes back as null for the caller to
        // reject.
        if (credentials is not null && operation is not null)
            _operationMonitorService.TrackOperation(operation.Id, ConnectionScope.Key(credentials));
        return operation;
    }

    private VirtualDisksClient GetDisksClient()
    {
        // Throws when no credentials are configured, before any request is sent.
        var credentials = _configurationReaderService.GetCurrentCredentials()
                          ?? throw new InvalidOperationException("No valid client configuration available");

        // The service version is fixed at V1_0 for every client built here.
        var options = new PelsaraComputeClientOptions(
            credentials: credentials,
            version: PelsaraComputeClientOptions.ServiceVersion.V1_0);
        var endpoint = new EndpointLookup(_environment).GetEndpoint("compute", credentials.Configuration);
        return new ComputeClientsFactory(options, endpoint).CreateVirtualDisksClient();
    }
}
