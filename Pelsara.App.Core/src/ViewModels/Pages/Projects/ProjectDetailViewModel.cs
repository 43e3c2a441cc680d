/*
 * Backs the project detail page by loading the project's members, the identities that can be added
 * as members, its network configuration as YAML and the catlets assigned to it, then offering them
 * as one serializable snapshot through GetViewData. Activation and each OperationCompleted message
 * (other than the tracked delete) start LoadProjectDetail, which runs its loads concurrently and
 * sends PageStateChanged before and after. Page commands arrive as strings through HandleCommand.
 * Save, add member, remove member and delete each submit an operation and pass its id to the
 * operation monitor. A delete first passes a confirmation dialog, and its operation id is kept so
 * that its completion returns to the list instead of reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Networks;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Projects;

/// <summary>
/// Implements IRecipient for the two messages it reacts to: completion of an operation, and the
/// answer to the delete confirmation dialog.
/// </summary>
public class ProjectDetailViewModel(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader,
    IProjectManagementService projectManagementService,
    ICatletReaderService catletReaderService,
    IOperationMonitorService operationMonitorService)
    : PelsaraDetailViewModelBase(messenger, log, environment, configurationReader),
        IRecipient<OperationCompleted>,
        IRecipient<DeleteProjectsConfirmedMessage>
{
    private readonly IProjectManagementService _projectService = projectManagementService;
    private readonly ICatletReaderService _catletReaderService = catletReaderService;
    private readonly IOperationMonitorService _operationMonitorService = operationMonitorService;

    /// <summary>
    /// These fields are copied into the view data on every GetViewData call, and each change made
    /// during a load or save is followed by a PageStateChanged message.
    /// </summary>
    private bool _isLoadingDetail;
    private MemberView[] _members = [];
    private IdentityView[] _availableIdentities = [];
    private string? _networkConfigYaml;
    private string? _networkConfigError;
    private bool _isSavingConfig;
    private string? _saveError;
    /// <summary>
    /// Holds the id of a submitted delete operation from submission until its OperationCompleted
    /// arrives; while it is set, other completions still trigger reloads.
    /// </summary>
    private string? _deleteOperationId;

    public ObservableProject? Project { get; set; }

    protected override string SectionPath => "projects";
    public override string PageName => "project";
    public override string HeaderTitle => Project?.Value.Name ?? "Project";

    /// <summary>
    /// The load is fire-and-forget and runs only if Project was assigned before activation.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        if (Project != null)
            _ = LoadProjectDetail(Project.Id);
    }

    /// <summary>
    /// The data payload differs per command: raw YAML for save_network_config, a JSON object for
    /// add_member, an assignment id for remove_member and a JSON array of project ids for
    /// delete_projects. Unknown commands fall through to the base class; the async handlers are
    /// discarded tasks that catch their own exceptions.
    /// </summary>
    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "save_network_config":
                _ = SaveNetworkConfig(data);
                break;
            case "add_member":
                _ = AddMember(data);
                break;
            case "remove_member":
                _ = RemoveMember(data);
                break;
            case "delete_projects":
                RequestDeleteConfirmation(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Catlets are recomputed on each call from the catlet reader's current cache, while members,
    /// identities and config come from the last completed load.
    /// </summary>
    public override object GetViewData()
    {
        if (Project == null)
            return new object();

        var catlets = ResolveProjectCatlets(Project.Value.Name);

        return new ProjectDetail(
            Project.Id,
            Project.Value.Name,
            Project.CanDelete,
            catlets,
            _members,
            _availableIdentities,
            _networkConfigYaml,
            _networkConfigError,
            _isLoadingDetail,
            _isSavingConfig,
            _saveError);
    }

    /// <summary>
    /// Matches catlets by project name, ignoring case, rather than by id, so a catlet in project
    /// "Default" is listed for projectName "default". Null network lists and address lists become
    /// empty arrays and a null environment becomes "".
    /// </summary>
    private CatletNetworkView[] ResolveProjectCatlets(string projectName)
    {
        return _catletReaderService.Catlets
            .Where(c => string.Equals(c.Value.Project?.Name, projectName, StringComparison.OrdinalIgnoreCase))
            .Select(c => new CatletNetworkView(
                c.Value.Id,
                c.Value.Name,
                c.Value.Status.ToString(),
                c.Value.Environment ?? "",
                (c.Value.Networks ?? [])
                    .Select(n => new CatletNetworkAttachment(
                        n.Name,
                        n.Provider,
                        (n.IpV4Addresses ?? []).ToArray()))
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Returns without touching the loading flag or sending any message when no clients factory is
    /// available.
    /// </summary>
    private async Task LoadProjectDetail(string projectId)
    {
        var factory = GetClientsFactory();
        if (factory == null)
            return;

        _isLoadingDetail = true;
        Messenger.Send(new PageStateChanged());

        try
        {
            // All four tasks are started before any is awaited so they run concurrently; the
            // catlet refresh updates the reader cache that GetViewData reads later.
            var catletRefreshTask = _catletReaderService.RefreshCatlets(CancellationToken);
            var membersTask = _projectService.GetMembers(factory, projectId, CancellationToken);
            var configTask = LoadNetworkConfig(factory, projectId);
            var identitiesTask = LoadIdentityClients();

            // If any task faults, WhenAll throws, the catch only logs, and every field keeps its
            // previous value; LoadNetworkConfig turns its own failures into an error string, so a
            // config failure alone does not abort the load.
            await Task.WhenAll(catletRefreshTask, membersTask, configTask, identitiesTask);

            var identities = identitiesTask.Result;
            _availableIdentities = identities
                .Select(i => new IdentityView(i.Id, i.Name))
                .ToArray();

            // Grouping first tolerates duplicate identity ids, which ToDictionary alone would
            // reject; the first name wins, so ids "a"/"X" and "a"/"Y" yield "a" → "X".
            var nameById = identities
                .GroupBy(i => i.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            // A member whose MemberId is not among the loaded identities gets the dictionary
            // default as its name.
            _members = membersTask.Result
                .Select(m => new MemberView(
                    m.Id,
                    m.MemberId,
                    nameById.GetValueOrDefault(m.MemberId),
                    m.RoleId,
                    m.RoleName))
                .ToArray();

            // On failure the YAML is cleared and the error text is set; on success the error is
            // null.
            var (networkConfig, error) = configTask.Result;
            _networkConfigError = error;
            _networkConfigYaml = networkConfig != null
                ? _projectService.SerializeNetworkConfigYaml(networkConfig)
                : null;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to load project detail for {ProjectId}", projectId);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the page never stays in the
            // loading state.
            _isLoadingDetail = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    /// <summary>
    /// Returns a tuple instead of throwing so it can be awaited in WhenAll without failing the
    /// other loads; the error text is a fixed message suitable for display.
    /// </summary>
    private async Task<(ProjectNetworksConfig? Config, string? Error)> LoadNetworkConfig(
        ComputeClientsFactory factory, string projectId)
    {
        try
        {
            var config = await _projectService.GetNetworkConfig(
                factory, projectId, CancellationToken);
            return (config, null);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex,
                "Failed to load network configuration for project {ProjectId}", projectId);
            return (null, "The network configuration could not be loaded.");
        }
    }

    /// <summary>
    /// Yields an empty list when there are no current credentials or no identity endpoint, leaving
    /// members unnamed and no identities available.
    /// </summary>
    private async Task<List<IdentityClientInfo>> LoadIdentityClients()
    {
        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials == null)
            return [];

        var lookup = new EndpointLookup(environment);
        var identityEndpoint = lookup.GetEndpoint("identity", credentials.Configuration);
        if (identityEndpoint == null)
            return [];

        return await _projectService.GetIdentityClients(credentials, identityEndpoint, CancellationToken);
    }

    /// <summary>
    /// The save error is cleared at the start of each attempt and set to the exception message on
    /// failure. A missing factory returns inside the try, so the finally still resets the saving
    /// flag. The saved config reaches the page only through the reload that follows the operation's
    /// completion.
    /// </summary>
    private async Task SaveNetworkConfig(string? yaml)
    {
        if (Project == null || yaml == null)
            return;

        _isSavingConfig = true;
        _saveError = null;
        Messenger.Send(new PageStateChanged());

        try
        {
            var factory = GetClientsFactory();
            if (factory == null)
                return;

            var operation = await _projectService.SaveNetworkConfig(
                factory, Project.Value.Name, Project.Id, yaml, CancellationToken);

            TrackOperation(operation);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to save network configuration");
            _saveError = ex.Message;
        }
        finally
        {
            _isSavingConfig = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    /// <summary>
    /// Expects JSON with member_id and either a role name or a role_id; anything unusable returns
    /// without feedback, while exceptions go to OnError.
    /// </summary>
    private async Task AddMember(string? requestJson)
    {
        if (Project == null || string.IsNullOrEmpty(requestJson)) return;

        try
        {
            var request = JsonSerializer.Deserialize<AddMemberRequest>(requestJson);
            if (request == null || string.IsNullOrWhiteSpace(request.MemberId))
                return;

            // The role name is matched ignoring case; a missing or unrecognized role falls back to
            // role_id. For example, {"member_id":" abc ","role":"Reader"} adds member "abc"
            // (trimmed) with the reader role id.
            var roleId = request.Role?.ToLowerInvariant() switch
            {
                "owner" => "918d2c23-8e9a-41ae-8f0e-adaca3becbc4",
                "contributor" => "6c526814-2466-4bc1-92fd-1728c1152f3d",
                "reader" => "47982531-a6d2-41e4-ad6c-d5023deb7710",
                _ => request.RoleId
            };

            if (string.IsNullOrWhiteSpace(roleId))
                return;

            var factory = GetClientsFactory();
            if (factory == null) return;

            var operation = await _projectService.AddMember(
                factory, Project.Id, request.MemberId.Trim(), roleId, CancellationToken);
            TrackOperation(operation);
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private async Task RemoveMember(string? assignmentId)
    {
        if (Project == null || string.IsNullOrEmpty(assignmentId)) return;

        try
        {
            var factory = GetClientsFactory();
            if (factory == null) return;

            var operation = await _projectService.RemoveMember(
                factory, Project.Id, assignmentId, CancellationToken);
            TrackOperation(operation);
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    /// <summary>
    /// Silently does nothing when the project cannot be deleted, when data is not a JSON string
    /// array, or when the array lacks this project's id. Only this project is offered for deletion,
    /// even if other ids are listed.
    /// </summary>
    private void RequestDeleteConfirmation(string? data)
    {
        if (Project is not { CanDelete: true }) return;

        if (string.IsNullOrEmpty(data)) return;

        string[]? ids;
        try
        {
            ids = JsonSerializer.Deserialize<string[]>(data);
        }
        catch
        {
            return;
        }

        if (ids == null || ids.Length == 0) return;

        if (!ids.Contains(Project.Id))
            return;

        // The project name doubles as the phrase the user must type to confirm.
        var content = new DeleteProjectsContent
        {
            ItemIds = [Project.Id],
            ItemNames = [Project.Value.Name],
            IsMultiple = false,
            ConfirmationPhrase = Project.Value.Name
        };
        ShowConfirmationDialog(
            "Delete project",
            content,
            new DeleteProjectsConfirmedMessage { ProjectIds = content.ItemIds },
            "Delete",
            "Cancel",
            "BulkDeleteTemplate",
            obj =>
            {
                // Accepts only content whose IsValid is true; otherwise it calls
                // ValidateAndMarkError and returns false.
                if (obj is not DeleteProjectsContent c)
                    return false;
                if (c.IsValid)
                    return true;
                c.ValidateAndMarkError();
                return false;
            });
    }

    /// <summary>
    /// Unconfirmed answers are ignored. DeleteProject re-checks CanDelete and the id list, so a
    /// message carrying only other project ids does nothing here.
    /// </summary>
    public void Receive(DeleteProjectsConfirmedMessage message)
    {
        if (!message.Confirmed) return;

        _ = DeleteProject(message.ProjectIds);
    }

    private async Task DeleteProject(string[] projectIds)
    {
        if (Project is not { CanDelete: true })
            return;

        if (!projectIds.Contains(Project.Id))
            return;

        var factory = GetClientsFactory();
        if (factory == null)
            return;

        try
        {
            var operation = await _projectService.DeleteProject(factory, Project.Id, CancellationToken);
            // The id is stored before tracking, so it is already in place when the matching
            // completion message is handled.
            _deleteOperationId = operation.Id;
            TrackOperation(operation);
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    /// <summary>
    /// Without current credentials, the operation is not handed to the monitor.
    /// </summary>
    private void TrackOperation(Operation operation)
    {
        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials != null)
        {
            _operationMonitorService.TrackOperation(
                operation.Id, ConnectionScope.Key(credentials));
        }
    }

    /// <summary>
    /// Reacts to every completed operation, not only those this page started. The tracked delete
    /// returns to the list without reloading, because the project no longer exists.
    /// </summary>
    public void Receive(OperationCompleted message)
    {
        if (_deleteOperationId != null && message.Operation.Id == _deleteOperationId)
        {
            _deleteOperationId = null;
            LeaveToList();
            return;
        }

        if (Project != null)
            _ = LoadProjectDetail(Project.Id);
    }

    /// <summary>
    /// The JsonPropertyName attributes fix the snake_case keys of the serialized view data. C#
    /// properties can be renamed freely, but changing an attribute changes the key.
    /// </summary>
    private record ProjectDetail(
        [property: JsonPropertyName("project_id")] string ProjectId,
        [property: JsonPropertyName("project_name")] string ProjectName,
        [property: JsonPropertyName("can_delete")] bool CanDelete,
        [property: JsonPropertyName("catlets")] CatletNetworkView[] Catlets,
        [property: JsonPropertyName("members")] MemberView[] Members,
        [property: JsonPropertyName("available_identities")] IdentityView[] AvailableIdentities,
        [property: JsonPropertyName("network_config_yaml")] string? NetworkConfigYaml,
        [property: JsonPropertyName("network_config_error")] string? NetworkConfigError,
        [property: JsonPropertyName("is_loading_detail")] bool IsLoadingDetail,
        [property: JsonPropertyName("is_saving_config")] bool IsSavingConfig,
        [property: JsonPropertyName("save_error")] string? SaveError);

    private record IdentityView(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name
    );

    private record CatletNetworkView(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("networks")] CatletNetworkAttachment[] Networks
    );

    private record CatletNetworkAttachment(
        [property: JsonPropertyName("network_name")] string NetworkName,
        [property: JsonPropertyName("provider")] string Provider,
        [property: JsonPropertyName("ip_v4_addresses")] string[] IpV4Addresses
    );

    /// <summary>
    /// Id is the member entry's own id, distinct from MemberId, which is looked up among identity
    /// ids to find the display name.
    /// </summary>
    private record MemberView(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("member_id")] string MemberId,
        [property: JsonPropertyName("member_name")] string MemberName,
        [property: JsonPropertyName("role_id")] string RoleId,
        [property: JsonPropertyName("role_name")] string RoleName
    );

    /// <summary>
    /// Deserialized with default options, so JSON keys must match these attribute names exactly,
    /// including case.
    /// </summary>
    private record AddMemberRequest(
        [property: JsonPropertyName("member_id")] string MemberId,
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("role_id")] string RoleId
    );
}
