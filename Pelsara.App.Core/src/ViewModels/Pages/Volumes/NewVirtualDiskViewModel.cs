/*
 * Backs the page for creating a virtual disk. On activation it loads projects and config options
 * in the background and exposes page state to the view as a record with snake_case JSON names. It
 * also reacts to string commands sent by the view. "create_virtual_disk" carries a JSON request:
 * its project name is matched against the loaded project list, the volume operation service is
 * called, and the page navigates back. "create_project" creates a project, selects it and reloads
 * the list. Both loaders use the base class's clients factory and stop early when it is null.
 */
using Pelsara.App.Services;
using Pelsara.ComputeClient;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Pelsara.App.ViewModels.Pages.Volumes;

public partial class NewVirtualDiskViewModel(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader,
    IProjectManagementService projectManagementService,
    IConfigOptionsService configOptionsService,
    IVolumeOperationService volumeOperationService)
    : PelsaraClientViewModelBase(messenger, log, environment, configurationReader)
{
    private readonly IProjectManagementService _projectManagementService = projectManagementService;
    private readonly IConfigOptionsService _configOptionsService = configOptionsService;
    private readonly IVolumeOperationService _volumeOperationService = volumeOperationService;

    [ObservableProperty]
    private string _volumeName = "";

    /// <summary>
    /// Volume size in GB.
    /// </summary>
    [ObservableProperty]
    private int _sizeInGb = 10;

    [ObservableProperty]
    private string _projectName = "default";

    [ObservableProperty]
    private List<ProjectInfo>? _availableProjects;

    /// <summary>
    /// Empty means nothing is chosen. GetAvailableProjects picks a default only while this is
    /// empty, so once it is set, later reloads keep the choice.
    /// </summary>
    [ObservableProperty]
    private string _selectedProject = "";

    [ObservableProperty]
    private string _location = "";

    [ObservableProperty]
    private string _store = "";

    [ObservableProperty]
    private string _environment = "";

    [ObservableProperty]
    private List<EnvironmentOptionInfo>? _availableEnvironments;

    [ObservableProperty]
    private List<string>? _availableDatastores;

    /// <summary>
    /// Set while CreateVirtualDisk runs and reset in its finally block, so the view sees it as
    /// is_creating only during a creation attempt.
    /// </summary>
    [ObservableProperty]
    private bool _isCreating;

    public override string PageName => "new-virtual-disk";
    public override string HeaderTitle => "New Virtual Disk";

    protected override void OnActivated()
    {
        // Each list is fetched only while still null. GetConfigOptions leaves its lists null on
        // failure, so a later activation retries. GetAvailableProjects sets an empty list even on
        // failure, so it is not retried. Both calls are fire-and-forget and catch their own
        // exceptions.
        base.OnActivated();
        // Load available projects, environments and datastores when page is activated
        if (AvailableProjects == null)
            _ = GetAvailableProjects();
        if (AvailableEnvironments == null)
            _ = GetConfigOptions();
    }


    /// <summary>
    /// Returns a snapshot of the current property values. The JsonPropertyName attributes on
    /// ViewData give the keys the view receives.
    /// </summary>
    public override object GetViewData()
    {
        return new ViewData(
            VolumeName,
            SizeInGb,
            ProjectName,
            Location,
            Store,
            Environment,
            IsCreating,
            AvailableProjects,
            SelectedProject,
            AvailableEnvironments,
            AvailableDatastores);
    }

    /// <summary>
    /// Failures here are logged only at debug level and never reach OnError. A null factory or null
    /// options result leaves both lists as they were.
    /// </summary>
    private async Task GetConfigOptions()
    {
        try
        {
            var factory = GetClientsFactory();
            if (factory is null)
                return;

            var options = await _configOptionsService.GetConfigOptionsAsync(factory, CancellationToken);
            if (options == null)
                return;

            AvailableEnvironments = options.Environments;
            AvailableDatastores = options.Datastores;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "could not get config options");
        }
    }

    /// <summary>
    /// A null factory yields an empty list rather than null. Default selection traced: projects
    /// [alpha, default] selects "default", [alpha, beta] selects "alpha", and an empty list leaves
    /// SelectedProject empty.
    /// </summary>
    private async Task GetAvailableProjects()
    {
        try
        {
            var factory = GetClientsFactory();
            if (factory is null)
            {
                AvailableProjects = [];
                return;
            }

            var projects = await _projectManagementService.GetAvailableProjects(factory, CancellationToken);
            AvailableProjects = projects;

            // Set default project selection only if nothing is selected
            if (string.IsNullOrEmpty(SelectedProject))
            {
                // Try to find and select the "default" project first
                var defaultProject = AvailableProjects.FirstOrDefault(p => p.Name == "default");
                if (defaultProject != null)
                {
                    SelectedProject = defaultProject.Name;
                }
                else if (AvailableProjects.Any())
                {
                    SelectedProject = AvailableProjects.First().Name;
                }
            }
        }
        catch (Exception ex)
        {
            AvailableProjects = [];
            Logger.LogError(ex, "could not get available projects");
            OnError(ex);
        }
    }

    /// <summary>
    /// Declared async void, so callers cannot await it. Every exception is caught here and passed
    /// to OnError. A null result, or a status other than Completed or Failed, changes nothing and
    /// shows no message.
    /// </summary>
    private async void CreateProject(string projectName)
    {
        try
        {
            var factory = GetClientsFactory();
            if (factory is null)
            {
                Logger.LogError("ClientsFactory is null, cannot create project");
                return;
            }

            var result = await _projectManagementService.CreateProject(factory, projectName, CancellationToken);
            if (result?.Status == Pelsara.ComputeClient.Models.OperationStatus.Completed)
            {
                // Because GetAvailableProjects selects a default only when SelectedProject is
                // empty, assigning the new name first keeps it selected through the reload.
                Logger.LogDebug("Project created successfully: {ProjectName}", projectName);
                // Set the newly created project as selected BEFORE refreshing
                SelectedProject = projectName;
                // Refresh the project list
                await GetAvailableProjects();
                Logger.LogDebug("Available projects updated, count: {Count}", AvailableProjects?.Count ?? 0);
            }
            else if (result?.Status == Pelsara.ComputeClient.Models.OperationStatus.Failed)
            {
                OnError(new Exception($"Failed to create project: {result.StatusMessage}"));
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create project {ProjectName}", projectName);
            OnError(ex);
        }
    }

    /// <summary>
    /// Unrecognised commands fall through to the base class. A create_project command with empty
    /// data is ignored. create_virtual_disk is not awaited, so HandleCommand returns before
    /// creation finishes.
    /// </summary>
    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "create_virtual_disk":
                _ = CreateVirtualDisk(data);
                break;
            case "create_project":
                if (!string.IsNullOrEmpty(data))
                    CreateProject(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// An empty request returns before IsCreating is set. Any other early return still passes
    /// through the finally block, which clears the flag.
    /// </summary>
    private async Task CreateVirtualDisk(string requestJson)
    {
        if (string.IsNullOrEmpty(requestJson)) return;

        try
        {
            IsCreating = true;
            // Deserialized with default options, so the view's JSON must use the names declared on
            // NewVolumeRequest. JSON null yields a null request and an early return.
            var request = JsonSerializer.Deserialize<NewVolumeRequest>(requestJson);
            if (request == null)
                return;

            // The project is looked up by name in the list that is already loaded. If that list is
            // still null or lacks the name, the view gets a "not found" error and nothing is sent.
            var project = AvailableProjects?.FirstOrDefault(p => p.Name == request.ProjectName);
            if (project == null)
            {
                OnError(new Exception($"Project '{request.ProjectName}' not found"));
                return;
            }

            // The Size field from the request is passed on, narrowed from long to int. The
            // SizeInGb property is not read here.
            await _volumeOperationService.CreateVirtualDisk(
                project.Id,
                request.Name,
                request.Location,
                (int)request.Size,
                request.Environment,
                request.Store);

            Logger.LogInformation("Virtual disk creation operation started for disk {DiskName}", request.Name);

            // Navigate back to volume list
            NavigateBack();
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>
    /// Shape of the state sent to the view. Both project and environment lists may be null until
    /// their loads finish.
    /// </summary>
    private record ViewData(
        [property:JsonPropertyName("volume_name")] string VolumeName,
        [property:JsonPropertyName("size_in_gb")] int SizeInGb,
        [property:JsonPropertyName("project_name")] string ProjectName,
        [property:JsonPropertyName("location")] string Location,
        [property:JsonPropertyName("store")] string Store,
        [property:JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("is_creating")] bool IsCreating,
        [property: JsonPropertyName("available_projects")] List<ProjectInfo>? AvailableProjects,
        [property: JsonPropertyName("selected_project")] string SelectedProject,
        [property: JsonPropertyName("available_environments")] List<EnvironmentOptionInfo>? AvailableEnvironments,
        [property:JsonPropertyName("available_datastores")] List<string>? AvailableDatastores);

    /// <summary>
    /// Shape of the JSON payload expected with the create_virtual_disk command. ProjectName is
    /// resolved to a project id through AvailableProjects.
    /// </summary>
    private record NewVolumeRequest(
        [property:JsonPropertyName("name")] string Name,
        [property:JsonPropertyName("size")] long Size,
        [property:JsonPropertyName("project_name")] string ProjectName,
        [property:JsonPropertyName("location")] string Location,
        [property:JsonPropertyName("store")] string Store,
        [property:JsonPropertyName("environment")] string Environment);
}
