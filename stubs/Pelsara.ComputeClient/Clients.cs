// Stand-in for the Pelsara.ComputeClient package, written for this repo. The clients call the
// in-memory server (ComputeServer) kept per endpoint; no network is used.
using Azure;
using Azure.Core;
using Pelsara.ComputeClient.Models;
using Operation = Pelsara.ComputeClient.Models.Operation;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.ComputeClient;

public class PelsaraComputeClientOptions(
    ClientCredentials credentials, PelsaraComputeClientOptions.ServiceVersion version = PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview)
    : ClientOptions
{
    public enum ServiceVersion { Initial = 1, V1_0 = 2, V2024_09_c = 3, V2025_12_01_Preview = 4 }

    public ClientCredentials Credentials { get; } = credentials;
    /// <summary>
    /// This defaults to the newest version, so specification clients reach the server unless an
    /// older version is passed.
    /// </summary>
    public ServiceVersion Version { get; } = version;
}

public class ComputeClientsFactory(PelsaraComputeClientOptions options, Uri? endpoint)
{
    /// <summary>
    /// Each call builds a new Caller. A null endpoint throws ArgumentNullException only when a
    /// client is created, not when the factory is constructed.
    /// </summary>
    private Caller C() => new(ComputeServer.For(endpoint ?? throw new ArgumentNullException(nameof(endpoint))), options.Credentials.Id);

    public CatletsClient CreateCatletsClient() => new(C());
    /// <summary>
    /// This stub does not use the project argument, here or in CreateProjectsClient.
    /// </summary>
    public OperationsClient CreateOperationsClient(string? project = null) => new(C());
    public VersionClient CreateVersionClient() => new(C());
    // Specifications came with API 1.2, which the 2025-12-01-preview client version speaks; older
    // versions reach no specification path.
    public CatletSpecificationsClient CreateCatletSpecificationsClient() =>
        new(C() with { NotFound = options.Version < PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview });
    public ConfigClient CreateConfigClient() => new(C());
    public GenesClient CreateGenesClient() => new(C());
    public ProjectsClient CreateProjectsClient(string? project = null) => new(C());
    public VirtualNetworksClient CreateVirtualNetworksClient() => new(C());
    public ProjectMembersClient CreateProjectMembersClient() => new(C());
    public VirtualDisksClient CreateVirtualDisksClient() => new(C());
}

/// <summary>The server of one endpoint and the id of the client calling it.</summary>
internal sealed record Caller(ComputeServer Server, string ClientId)
{
    /// <summary>Every request answers 404, as a path the requested API version lacks.</summary>
    public bool NotFound { get; init; }

    public Task<Response<T>> Call<T>(CancellationToken ct, Func<ComputeServer, T> call)
    {
        ct.ThrowIfCancellationRequested();
        // The cancellation check, the 404 and any exception from the server call are thrown when
        // the method is called, not stored in the returned task, because Task.FromResult runs only
        // after the call has completed.
        if (NotFound) throw new RequestFailedException(404, "Not Found");
        return Task.FromResult(Response.FromValue(call(Server), new ComputeResponse(200)));
    }

    public AsyncPageable<T> Pages<T>(CancellationToken ct, Func<ComputeServer, IEnumerable<T>> list) where T : notnull =>
        AsyncPageable<T>.FromPages(OnePage(ct, list));

    private IEnumerable<Page<T>> OnePage<T>(CancellationToken ct, Func<ComputeServer, IEnumerable<T>> list) where T : notnull
    {
        ct.ThrowIfCancellationRequested();
        if (NotFound) throw new RequestFailedException(404, "Not Found");
        // The whole list comes back as one page with a null continuation token. The cancellation
        // check and the 404 run only when enumeration begins, not when the list method is called.
        yield return Page<T>.FromValues(list(Server).ToList(), null, new ComputeResponse(200));
    }
}

public class CatletsClient
{
    private readonly Caller _c;
    internal CatletsClient(Caller c) => _c = c;

    public virtual AsyncPageable<Catlet> ListAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListCatlets());
    public virtual Task<Response<CatletConfiguration>> GetConfigAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GetCatletConfig(id));
    public virtual Task<Response<Operation>> CreateAsync(NewCatletRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.CreateCatlet(_c.ClientId, body.Configuration));
    public virtual Task<Response<Operation>> UpdateAsync(string id, UpdateCatletRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.UpdateCatlet(_c.ClientId, id, body.Configuration));
    public virtual Task<Response<Operation>> StartAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.StartCatlet(_c.ClientId, id));
    public virtual Task<Response<Operation>> StopAsync(string id, StopCatletRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.StopCatlet(_c.ClientId, id, body.StopMode));
    public virtual Task<Response<Operation>> DeleteAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeleteCatlet(_c.ClientId, id));
    public virtual Task<Response<Operation>> PopulateConfigVariablesAsync(PopulateCatletConfigVariablesRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.PopulateVariables(_c.ClientId, body.Configuration));
    /// <summary>
    /// A null ShowSecrets counts as false.
    /// </summary>
    public virtual Task<Response<Operation>> ExpandNewConfigAsync(ExpandNewCatletConfigRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.ExpandConfig(_c.ClientId, body.Configuration, body.ShowSecrets == true));
    public virtual Task<Response<Operation>> GetProvisioningLogAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.ProvisioningLog(_c.ClientId, id));
    public virtual Task<Response<Operation>> GetGuestServicesAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GuestServices(_c.ClientId, id));
}

public class OperationsClient
{
    private readonly Caller _c;
    internal OperationsClient(Caller c) => _c = c;

    public virtual Task<Response<Operation>> GetAsync(string id, DateTimeOffset? logTimestamp = null, string? expand = null, CancellationToken cancellationToken = default) =>
        _c.Call(cancellationToken, s => s.GetOperation(id, logTimestamp, expand));

    public virtual async Task<Response> CancelAsync(string id, CancellationToken cancellationToken = default) =>
        (await _c.Call(cancellationToken, s => s.CancelOperation(id))).GetRawResponse();
}

public class VersionClient
{
    private readonly Caller _c;
    internal VersionClient(Caller c) => _c = c;
    /// <summary>
    /// The version is always ComputeServer.LatestVersion: the server argument and the client's
    /// configured version are not used.
    /// </summary>
    public virtual Task<Response<ApiVersionResponse>> GetAsync(CancellationToken cancellationToken = default) => _c.Call(cancellationToken, _ => new ApiVersionResponse(ComputeServer.LatestVersion));
}

public class CatletSpecificationsClient
{
    private readonly Caller _c;
    internal CatletSpecificationsClient(Caller c) => _c = c;

    public virtual AsyncPageable<CatletSpecification> ListAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListSpecs());
    public virtual Task<Response<CatletSpecification>> GetAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GetSpec(id));
    public virtual AsyncPageable<CatletSpecificationVersionInfo> ListVersionsAsync(string id, CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListSpecVersions(id));
    public virtual Task<Response<CatletSpecificationVersion>> GetVersionAsync(string id, string versionId, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GetSpecVersion(id, versionId));
    public virtual Task<Response<Operation>> CreateAsync(NewCatletSpecificationRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.CreateSpec(_c.ClientId, body));
    public virtual Task<Response<Operation>> ValidateAsync(ValidateSpecificationRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.ValidateSpec(_c.ClientId, body));
    public virtual Task<Response<Operation>> UpdateAsync(string id, UpdateCatletSpecificationRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.UpdateSpec(_c.ClientId, id, body));
    /// <summary>
    /// A null DeleteCatlet counts as false.
    /// </summary>
    public virtual Task<Response<Operation>> DeleteAsync(string id, DeleteCatletSpecificationRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeleteSpec(_c.ClientId, id, body.DeleteCatlet == true));
    public virtual Task<Response<Operation>> DeployAsync(string id, string versionId, DeployCatletSpecificationRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeploySpec(_c.ClientId, id, versionId, body));
}

public class ConfigClient
{
    private readonly Caller _c;
    internal ConfigClient(Caller c) => _c = c;
    public virtual AsyncPageable<EnvironmentInfo> ListEnvironmentsAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListEnvironments());
    public virtual AsyncPageable<DatastoreInfo> ListDatastoresAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListDatastores());
}

public class GenesClient
{
    private readonly Caller _c;
    internal GenesClient(Caller c) => _c = c;
    public virtual AsyncPageable<Gene> ListAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListGenes());
    public virtual Task<Response<Operation>> DeleteAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeleteGene(_c.ClientId, id));
    public virtual Task<Response<Operation>> CleanupAsync(CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.CleanupGenes(_c.ClientId));
}

public class ProjectsClient
{
    private readonly Caller _c;
    internal ProjectsClient(Caller c) => _c = c;
    public virtual AsyncPageable<Project> ListAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListProjects());
    public virtual Task<Response<Operation>> CreateAsync(NewProjectRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.CreateProject(_c.ClientId, body.Name));
    public virtual Task<Response<Operation>> DeleteAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeleteProject(_c.ClientId, id));
}

public class VirtualNetworksClient
{
    private readonly Caller _c;
    internal VirtualNetworksClient(Caller c) => _c = c;
    public virtual Task<Response<VirtualNetworkConfiguration>> GetConfigAsync(string projectId, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GetNetworkConfig(projectId));
    public virtual Task<Response<Operation>> UpdateConfigAsync(string projectId, UpdateProjectNetworksRequestBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.UpdateNetworkConfig(_c.ClientId, projectId, body.Configuration));
}

public class ProjectMembersClient
{
    private readonly Caller _c;
    internal ProjectMembersClient(Caller c) => _c = c;
    public virtual AsyncPageable<ProjectMemberRole> ListAsync(string projectId, CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListMembers(projectId));
    public virtual Task<Response<Operation>> AddAsync(string projectId, NewProjectMemberBody body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.AddMember(_c.ClientId, projectId, body.MemberId, body.RoleId));
    public virtual Task<Response<Operation>> RemoveAsync(string projectId, string assignmentId, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.RemoveMember(_c.ClientId, projectId, assignmentId));
}

public class VirtualDisksClient
{
    private readonly Caller _c;
    internal VirtualDisksClient(Caller c) => _c = c;
    public virtual AsyncPageable<VirtualDisk> ListAsync(CancellationToken cancellationToken = default) => _c.Pages(cancellationToken, s => s.ListDisks());
    public virtual Task<Response<VirtualDisk>> GetAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.GetDisk(id));
    public virtual Task<Response<Operation>> CreateAsync(NewVirtualDiskRequest body, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.CreateDisk(_c.ClientId, body));
    public virtual Task<Response<Operation>> DeleteAsync(string id, CancellationToken cancellationToken = default) => _c.Call(cancellationToken, s => s.DeleteDisk(_c.ClientId, id));
}
