/*
 * Wraps the compute and identity clients for project work: listing projects and members, deleting
 * projects, adding and removing members, reading and saving a project's network configuration,
 * listing identity clients, and creating a project. Every method builds its client from the
 * factory, credentials or endpoint passed to it, so the service keeps nothing between calls except
 * the logger. Network configuration makes a round trip: GetNetworkConfig parses the JSON the API
 * returns, SerializeNetworkConfigYaml turns that model into editable YAML, and SaveNetworkConfig
 * parses the edited YAML and sends it back as JSON. The read methods that collect lists either let
 * errors propagate or turn them into an empty list, and the two styles are not interchangeable for
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Azure;
using Pelsara.App.Extensions;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Operation = Pelsara.ComputeClient.Models.Operation;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Networks;
using Microsoft.Extensions.Logging;
using Pelsara.IdentityClient;
using Pelsara.IdentityClient.Models;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.App.Services;

/// <summary>
/// Thin wrappers over the compute and identity clients. Mutating calls return the started Operation
/// without waiting for it, except CreateProject.
/// </summary>
public class ProjectManagementService : IProjectManagementService
{
    /// <summary>
    /// The only instance state; no client or connection is cached, so every call pays for creating
    /// its own client.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Compared against each listed client's Id in GetIdentityClients to leave that client out of
    /// the result.
    /// </summary>
    private const string SystemClientId = "system-client";

    public ProjectManagementService(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Pages through the async enumeration and collects every project into memory.
    /// </summary>
    public async Task<List<Project>> GetProjects(ComputeClientsFactory clientsFactory, System.Threading.CancellationToken cancellationToken = default)
    {
        var projectsClient = clientsFactory.CreateProjectsClient();
        var projects = new List<Project>();

        // The async enumeration fetches further pages as it goes; if a page request fails, the
        // exception propagates and the projects gathered so far are discarded.
        await foreach (var project in projectsClient.ListAsync(cancellationToken))
        {
            projects.Add(project);
        }

        return projects;
    }

    public async Task<Operation> DeleteProject(
        ComputeClientsFactory clientsFactory,
        string projectId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Exceptions from DeleteAsync reach the caller as they are, not wrapped as in
        // CreateProject.
        var response = await clientsFactory.CreateProjectsClient()
            .DeleteAsync(projectId, cancellationToken);

        // A null operation is treated as a failure so callers always receive an Operation to
        // track.
        if (response.Value == null)
        {
            throw new InvalidOperationException("Delete project operation returned null");
        }

        _logger.LogInformation("Project delete operation started: {OperationId} for project {ProjectId}",
            response.Value.Id, projectId);

        return response.Value;
    }

    public async Task<ProjectNetworksConfig> GetNetworkConfig(
        ComputeClientsFactory clientsFactory,
        string projectId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Errors from the request or from deserializing the returned configuration propagate to
        // the caller.
        var response = await clientsFactory.CreateVirtualNetworksClient()
            .GetConfigAsync(projectId, cancellationToken);
        // The API returns JSON configuration. It is converted to the model here, and
        // SerializeNetworkConfigYaml turns it into YAML for editing.
        return ProjectNetworksConfigJsonSerializer.Deserialize(response.Value.Configuration);
    }

    public string SerializeNetworkConfigYaml(ProjectNetworksConfig config)
    {
        return Pelsara.ConfigModel.Yaml.ProjectNetworksConfigYamlSerializer.Serialize(config);
    }

    public async Task<Operation> SaveNetworkConfig(
        ComputeClientsFactory clientsFactory,
        string projectName,
        string projectId,
        string yaml,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A YAML parse error is thrown here, before any request is sent.
        var deserialized = Pelsara.ConfigModel.Yaml.ProjectNetworksConfigYamlSerializer.Deserialize(yaml);
        // The project field in the YAML is overwritten with the given name, so the edited text
        // cannot redirect the update to another project.
        deserialized.Project = projectName;
        // Serialized back to a JSON element because the update body carries JSON, the same format
        // GetNetworkConfig reads.
        var config = ProjectNetworksConfigJsonSerializer.SerializeToElement(deserialized);
        // A new CorrelationId is generated on every call, so saving the same YAML twice sends two
        // distinct requests.
        var response = await clientsFactory.CreateVirtualNetworksClient()
            .UpdateConfigAsync(projectId,
                new UpdateProjectNetworksRequestBody(config)
                {
                    CorrelationId = System.Guid.NewGuid()
                },
                cancellationToken);

        if (response.Value == null)
        {
            throw new InvalidOperationException("Update network configuration operation returned null");
        }

        _logger.LogInformation("Network configuration update operation started: {OperationId} for project {ProjectId}",
            response.Value.Id, projectId);

        return response.Value;
    }

    public async Task<List<ProjectMemberRole>> GetMembers(
        ComputeClientsFactory clientsFactory,
        string projectId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var membersClient = clientsFactory.CreateProjectMembersClient();
        var members = new List<ProjectMemberRole>();

        // Lists the role assignments of one project, paging the same way GetProjects does.
        await foreach (var member in membersClient.ListAsync(projectId, cancellationToken))
        {
            members.Add(member);
        }

        return members;
    }

    public async Task<Operation> AddMember(
        ComputeClientsFactory clientsFactory,
        string projectId,
        string memberId,
        string roleId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The member and role ids are passed through unchecked; validating them is left to the
        // service.
        var response = await clientsFactory.CreateProjectMembersClient()
            .AddAsync(projectId,
                new NewProjectMemberBody(memberId, roleId)
                {
                    CorrelationId = System.Guid.NewGuid()
                },
                cancellationToken);

        if (response.Value == null)
        {
            throw new InvalidOperationException("Add project member operation returned null");
        }

        _logger.LogInformation("Add member operation started: {OperationId} for project {ProjectId}",
            response.Value.Id, projectId);

        return response.Value;
    }

    public async Task<Operation> RemoveMember(
        ComputeClientsFactory clientsFactory,
        string projectId,
        string assignmentId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Takes the assignment id rather than a member id, so a member holding several roles loses
        // only the one assignment named.
        var response = await clientsFactory.CreateProjectMembersClient()
            .RemoveAsync(projectId, assignmentId, cancellationToken);

        if (response.Value == null)
        {
            throw new InvalidOperationException("Remove project member operation returned null");
        }

        _logger.LogInformation("Remove member operation started: {OperationId} for project {ProjectId}",
            response.Value.Id, projectId);

        return response.Value;
    }

    /// <summary>
    /// Failures are only logged at debug level and give an empty list, so member resolution
    /// continues without client names.
    /// </summary>
    public async Task<List<IdentityClientInfo>> GetIdentityClients(
        ClientCredentials credentials,
        System.Uri identityEndpoint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // The identity client is pinned to API version V2025_1.
            var options = new PelsaraIdentityClientOptions(credentials, PelsaraIdentityClientOptions.ServiceVersion.V2025_1);

            options.Diagnostics.IsDistributedTracingEnabled = true;
            options.Diagnostics.IsLoggingEnabled = true;
            // Content logging makes the Azure.Core pipeline include request and response bodies in
            // its diagnostic logs.
            options.Diagnostics.IsLoggingContentEnabled = true;
            options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

            // Unlike the compute methods, this one receives no factory and creates its own from
            // the credentials and endpoint on each call.
            var identityClientsFactory = new IdentityClientsFactory(options, identityEndpoint);
            var client = identityClientsFactory.CreateClientsClient();
            var result = new List<IdentityClientInfo>();

            await foreach (var clientItem in client.ListAsync(cancellationToken))
            {
                // The built-in "system-client" is never offered as a member.
                if (clientItem.Id == SystemClientId) continue;
                // The null-forgiving operator only silences the compiler; a null Id would still be
                // stored as null.
                result.Add(new IdentityClientInfo
                {
                    Id = clientItem.Id!,
                    Name = clientItem.Name
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            // The catch covers both client setup and enumeration, so a failure partway through
            // returns an empty list, not the clients already collected.
            _logger.LogDebug(ex, "Could not list identity clients for member resolution");
            return new List<IdentityClientInfo>();
        }
    }

    /// <summary>
    /// Unlike GetProjects, errors here are logged and give an empty list instead of propagating.
    /// </summary>
    public async Task<List<ProjectInfo>> GetAvailableProjects(
        ComputeClientsFactory clientsFactory,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var projectsClient = clientsFactory.CreateProjectsClient();
            
            var projects = new List<ProjectInfo>();
            
            await foreach (var project in projectsClient.ListAsync(cancellationToken))
            {
                // Only the id and name are copied.
                projects.Add(new ProjectInfo
                {
                    Id = project.Id,
                    Name = project.Name
                });
            }

            return projects;
        }
        catch (Exception ex)
        {
            // Logged at error level, whereas GetIdentityClients logs its failures only at debug
            // level.
            _logger.LogError(ex, "Failed to get available projects");
            return new List<ProjectInfo>();
        }
    }

    /// <summary>
    /// Creates a project and waits for the operation to finish. Returns null only when the create
    /// call produced no operation. Failure, cancellation and any other error all surface as
    /// InvalidOperationException.
    /// </summary>
    public async Task<Operation?> CreateProject(
        ComputeClientsFactory clientsFactory,
        string projectName,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Creating project: {ProjectName}", projectName);

            // The null-conditional check below also covers a null response, not just a null Value.
            var operation = await clientsFactory.CreateProjectsClient()
                .CreateAsync(new NewProjectRequest(projectName), cancellationToken);

            if (operation?.Value != null)
            {
                _logger.LogInformation("Project creation operation started for: {ProjectName}", projectName);

                // The same operations client serves both the existence check and the wait.
                var opClient = clientsFactory.CreateOperationsClient();

                // First check if the operation still exists
                try
                {
                    // A 404 on a just-created operation is read as the name being taken by a
                    // project the caller cannot see.
                    await opClient.GetAsync(operation.Value.Id, cancellationToken: cancellationToken);
                }
                catch (RequestFailedException ex) when (ex.Status == (int)HttpStatusCode.NotFound)
                {
                    _logger.LogError(ex, "Project create operation was not found");
                    throw new InvalidOperationException($"Project {projectName} has already been created by someone else, and you don't have access to it.", ex);
                }

                // Waits until the operation reaches a final status; the result may still be null.
                var result = await operation.WaitForCompletionAsync(opClient, cancellationToken);

                // On success the final Operation object is returned, not the one first started.
                if (result?.Status == OperationStatus.Completed)
                {
                    _logger.LogDebug("Project created successfully: {ProjectName}", projectName);
                    return result;
                }
                else if (result?.Status == OperationStatus.Failed)
                {
                    // Falls back to a generic text when the service gives no status message.
                    var errorMsg = result.StatusMessage ?? "Project creation failed";
                    _logger.LogError("Project creation failed: {Error}", errorMsg);
                    throw new InvalidOperationException($"Failed to create project: {errorMsg}");
                }

                // Any other final status, neither completed nor failed, is reported as
                // cancellation.
                if(result != null)
                {
                    _logger.LogInformation("Project creation did not complete: {Status}", result.Status);
                    throw new InvalidOperationException($"The creation of project {projectName} was cancelled.");
                }

            }

            // Reached both when the create call gave no operation and when waiting produced a null
            // result.
            return null;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // InvalidOperationException is excluded so the messages built above reach the caller
            // unchanged. For example, a 404 from GetAsync becomes the "already created by someone
            // else" message and passes through. A 500 from GetAsync is not caught by the inner
            // filter and is wrapped here as "Failed to create project X". A cancelled token's
            // OperationCanceledException is wrapped in the same way.
            _logger.LogError(ex, "Failed to create project {ProjectName}", projectName);
            throw new InvalidOperationException($"Failed to create project {projectName}", ex);
        }
    }
}
