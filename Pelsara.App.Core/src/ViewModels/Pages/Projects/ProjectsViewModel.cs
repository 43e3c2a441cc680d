/*
 * Backs the projects page by loading projects through the project management service, sorting them
 * by name and publishing them as JSON-named view data together with clients, the loading flag and
 * per-project operation state. Page commands create or open projects, ask for delete confirmation,
 * or refresh. A confirmed delete message starts one server delete per project, maps each returned
 * operation ID to its project in _startedOperations and hands it to the operation monitor. An
 * OperationCompleted message removes that entry, keeps a non-cancelled failure in
 * _failedOperations until the next refresh, and refreshes all views.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ComputeClient.Models;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Projects;

public class ProjectsViewModel : PelsaraResourceViewModelBase<ObservableProject>,
    IRecipient<OperationCompleted>,
    IRecipient<DeleteProjectsConfirmedMessage>
{
    private readonly IProjectManagementService _projectManagementService;
    private readonly IViewModelFactory _vmFactory;
    /// <summary>
    /// Set when loading hits an access token error and reset at the start of each load that has a
    /// clients factory; it is published as no_auth.
    /// </summary>
    private bool _clientAuthFailed;

    /// <summary>
    /// Failed, non-cancelled deletes kept for display; only the refresh command clears them.
    /// </summary>
    private readonly ConcurrentBag<ProjectOperation> _failedOperations = [];

    // Maps server-issued operation ID → project ID, populated when a delete is submitted.
    private readonly ConcurrentDictionary<string, string> _startedOperations = new();

    public ProjectsViewModel(IMessenger messenger, IPelsaraConfigurationReaderService configurationReaderService,
        IProjectManagementService projectManagementService, IOperationMonitorService operationMonitorService,
        ISettings settings, ILogger log, IEnvironment environment, IViewModelFactory vmFactory) : base(
        messenger, log, environment, configurationReaderService, operationMonitorService, settings)
    {
        _projectManagementService = projectManagementService;
        _vmFactory = vmFactory;
    }

    /// <summary>
    /// With no clients factory the list is emptied. An access token failure also empties it and
    /// sets the auth flag, while any other failure is only logged and leaves the current list in
    /// place.
    /// </summary>
    protected override async Task LoadResourcesAsync()
    {
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
            {
                ResourceCollection.Clear();
                return;
            }

            _clientAuthFailed = false;

            var projects = await _projectManagementService.GetProjects(clientsFactory, CancellationToken);

            // Names are ordered case-insensitively, so "alpha" sorts before "Beta".
            var observableProjects = projects
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new ObservableProject(p)).ToList();

            // Dispatcher.Invoke runs the replacement on the application's dispatcher thread and
            // waits for it to finish.
            Application.Current.Dispatcher.Invoke(() => ResourceCollection.ReplaceWith(observableProjects));
        }
        catch (Pelsara.IdentityModel.Clients.AccessTokenException ex)
        {
            Logger.LogDebug(ex, "Invalid access token while loading projects");
            _clientAuthFailed = true;
            ResourceCollection.Clear();
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "Load projects failed");
        }
    }


    /// <summary>
    /// Each collection is copied into a new array at call time, and pending operations come from
    /// PendingToProjectOperation.
    /// </summary>
    public override object GetViewData()
    {
        return new ViewData(
            CurrentClient,
            _clientAuthFailed,
            [.. Clients],
            [.. ResourceCollection],
            IsLoadingResources,
            PendingToProjectOperation(),
            [.. _failedOperations]);
    }

    /// <summary>
    /// Builds one entry per started delete. If the monitor has no matching pending operation yet, a
    /// placeholder Delete operation with status Queued and the current time is used, so a
    /// just-submitted delete still appears as pending.
    /// </summary>
    private ProjectOperation[] PendingToProjectOperation()
    {
        var allPending = PendingOperations.ToArray();
        return _startedOperations.Select(started =>
        {
            var operation = allPending.FirstOrDefault(o => o.Id == started.Key) ??
                            new ComputeOperation(
                                started.Key, CatletOperationType.Delete, nameof(OperationStatus.Queued),
                                "", [], [], "", "", DateTimeOffset.Now, null);

            var projectId = started.Value;
            return new ProjectOperation(projectId, operation);
        }).ToArray();
    }

    protected override ComputeOperation[] FilterPendingOperations(ComputeOperation[] operations)
    {
        // ConcurrentDictionary.ContainsKey is safe to call from any thread.
        return operations.Where(x => _startedOperations.ContainsKey(x.Id)).ToArray();
    }

    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        IPageViewModel CreateProjectDetailVM()
        {
            var projectVM = _vmFactory.CreateViewModel<ProjectDetailViewModel>();
            // A state that is not an ObservableProject leaves Project null.
            projectVM.Project = state as ObservableProject;
            return projectVM;
        }

        // Determine the child view based on the provided page type
        return page switch
        {
            "new-project" => _vmFactory.CreateViewModel<NewProjectViewModel>(),
            "project" => CreateProjectDetailVM(),
            _ => base.CreateChildView(page, state)
        };
    }

    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "new_project":
                NavigateToChildView("new-project", null);
                break;
            case "select_project":
                SelectProject(data);
                break;
            case "delete_projects":
                RequestDeleteConfirmation(data);
                break;
            case "refresh":
                // Forgetting started operations also empties the pending list and means a later
                // failure of a still-running delete is no longer recorded.
                _failedOperations.Clear();
                _startedOperations.Clear();
                base.HandleCommand(command, data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Null, empty or unknown IDs are ignored; only a project in the loaded list is opened.
    /// </summary>
    private void SelectProject(string? projectId)
    {
        if (string.IsNullOrEmpty(projectId))
        {
            return;
        }

        var project = ResourceCollection.FirstOrDefault(p => p.Id == projectId);
        if (project == null)
        {
            return;
        }

        NavigateToChildView("project", project);
    }

    /// <summary>
    /// The data must be a JSON string array. Malformed JSON, null, an empty array, or IDs matching
    /// no deletable loaded project all end silently. For example, ["a","b"] with only "a" deletable
    /// gives a single-project dialog whose confirmation phrase is that project's name, whereas two
    /// deletable projects require typing "delete".
    /// </summary>
    private void RequestDeleteConfirmation(string? data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        string[]? ids;
        try
        {
            ids = JsonSerializer.Deserialize<string[]>(data);
        }
        catch
        {
            return;
        }

        if (ids is not { Length: > 0 })
        {
            return;
        }

        // The selection walks the loaded list, so duplicate IDs in the input yield no duplicate
        // entries.
        var selected = ResourceCollection.Where(p => ids.Contains(p.Id) && p.CanDelete).ToList();

        if (selected.Count == 0)
        {
            return;
        }

        var isMultiple = selected.Count > 1;

        var content = new DeleteProjectsContent
        {
            ItemIds = [.. selected.Select(p => p.Id)],
            ItemNames = [.. selected.Select(p => p.Value.Name)],
            IsMultiple = isMultiple,
            ConfirmationPhrase = isMultiple ? "delete" : selected[0].Value.Name
        };

        // The message carries the selected IDs, and Receive acts on them only when Confirmed is
        // set.
        var message = new DeleteProjectsConfirmedMessage { ProjectIds = content.ItemIds };
        ShowConfirmationDialog(
            isMultiple ? $"Delete {selected.Count} projects" : "Delete project",
            content, message, "Delete", "Cancel", "BulkDeleteTemplate", ValidateContent);
    }

    /// <summary>
    /// Dialog validator: only a DeleteProjectsContent whose IsValid holds is accepted; otherwise
    /// ValidateAndMarkError runs before the dialog is rejected.
    /// </summary>
    private static bool ValidateContent(object obj)
    {
        if (obj is not DeleteProjectsContent content)
        {
            return false;
        }

        if (content.IsValid)
        {
            return true;
        }

        content.ValidateAndMarkError();
        return false;
    }

    public void Receive(DeleteProjectsConfirmedMessage message)
    {
        if (message.Confirmed)
        {
            // Not awaited; DeleteProjects gathers its own errors and reports them through OnError.
            _ = DeleteProjects(message.ProjectIds);
        }
    }

    /// <summary>
    /// Deletes run one after another, and each ID is re-checked against the current list, so a
    /// project that is gone or no longer deletable is skipped. A failure for one project does not
    /// stop the rest. Afterwards PageStateChanged is sent, then a single error is reported as is
    /// and several as an AggregateException. Nothing is sent when there is no clients factory.
    /// </summary>
    private async Task DeleteProjects(string[] projectIds)
    {
        var factory = GetClientsFactory();
        if (factory == null)
        {
            return;
        }

        var errors = new List<Exception>();
        foreach (var projectId in projectIds)
        {
            try
            {
                var project = ResourceCollection.FirstOrDefault(p => p.Id == projectId);
                if (project is not { CanDelete: true })
                {
                    continue;
                }

                var operation = await _projectManagementService.DeleteProject(factory, projectId, CancellationToken);
                // Registered before the operation is tracked, so a completion message that arrives
                // at once still finds its entry.
                _startedOperations[operation.Id] = projectId;
                TrackOperation(operation);
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
        }

        Messenger.Send(new PageStateChanged());

        if (errors.Count > 0)
        {
            OnError(errors.Count == 1 ? errors[0] : new AggregateException(errors));
        }
    }

    /// <summary>
    /// Monitoring is keyed to the current credentials' connection scope. With no current
    /// credentials the operation is not tracked, yet it stays in _startedOperations and shows as
    /// pending.
    /// </summary>
    private void TrackOperation(Operation operation)
    {
        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials is not null)
            OperationMonitorService.TrackOperation(operation.Id, ConnectionScope.Key(credentials));
    }

    public void Receive(OperationCompleted message)
    {
        // TryRemove lets each started operation be counted once. Completions of operations not
        // started here, or started before a refresh, still trigger RefreshAll but record nothing.
        if (_startedOperations.TryRemove(message.Operation.Id, out var projectId) &&
            !message.Success && !message.Operation.IsCancelled)
        {
            _failedOperations.Add(new ProjectOperation(projectId, message.Operation));
        }
        RefreshAll();
    }

    public override string PageName => "projects";

    /// <summary>
    /// The JsonPropertyName values are the keys used when this record is serialized.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("current_client")] ClientWithConfiguration? CurrentClient,
        [property: JsonPropertyName("no_auth")] bool? NoAuthorization,
        [property: JsonPropertyName("clients")] ClientWithConfiguration[] Clients,
        [property: JsonPropertyName("projects")] ObservableProject[] Projects,
        [property: JsonPropertyName("is_loading_projects")] bool LoadingProjects,
        [property: JsonPropertyName("pending_operations")] ProjectOperation[] PendingOperations,
        [property: JsonPropertyName("failed_operations")] ProjectOperation[] FailedOperations);

    /// <summary>
    /// Pairs a project ID with its operation for the pending and failed lists.
    /// </summary>
    private record ProjectOperation(
        [property: JsonPropertyName("project_id")] string ProjectId,
        [property: JsonPropertyName("operation")] ComputeOperation Operation);
}
