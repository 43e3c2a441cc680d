/*
 * Project calls against the compute API, most of them through a caller-given clients factory. They
 * cover listing, creating and deleting projects, network configs and members. Changes return the
 * Operation they started; CreateProject's may be null.
 */
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Networks;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.App.Services;

public interface IProjectManagementService
{
    Task<List<Project>> GetProjects(ComputeClientsFactory clientsFactory, CancellationToken cancellationToken = default);

    Task<Operation> DeleteProject(ComputeClientsFactory clientsFactory, string projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The config comes back as an object and SerializeNetworkConfigYaml turns it into YAML text.
    /// Saving takes YAML text again, with both the project name and the id.
    /// </summary>
    Task<ProjectNetworksConfig> GetNetworkConfig(ComputeClientsFactory clientsFactory, string projectId,
        CancellationToken cancellationToken = default);

    string SerializeNetworkConfigYaml(ProjectNetworksConfig config);

    Task<Operation> SaveNetworkConfig(ComputeClientsFactory clientsFactory, string projectName, string projectId,
        string yaml, CancellationToken cancellationToken = default);

    Task<List<ProjectMemberRole>> GetMembers(ComputeClientsFactory clientsFactory, string projectId,
        CancellationToken cancellationToken = default);

    Task<Operation> AddMember(ComputeClientsFactory clientsFactory, string projectId, string memberId,
        string roleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removal is by assignment id, not by the member id that AddMember takes.
    /// </summary>
    Task<Operation> RemoveMember(ComputeClientsFactory clientsFactory, string projectId, string assignmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the others, this call uses credentials and an identity endpoint instead of a clients
    /// factory.
    /// </summary>
    Task<List<IdentityClientInfo>> GetIdentityClients(ClientCredentials credentials, Uri identityEndpoint,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns ProjectInfo entries, while GetProjects returns Project models.
    /// </summary>
    Task<List<ProjectInfo>> GetAvailableProjects(ComputeClientsFactory clientsFactory,
        CancellationToken cancellationToken = default);

    Task<Operation?> CreateProject(ComputeClientsFactory clientsFactory, string projectName,
        CancellationToken cancellationToken = default);
}
