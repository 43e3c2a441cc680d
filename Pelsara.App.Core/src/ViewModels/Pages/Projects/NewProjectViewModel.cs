/*
 * Handles the "create_project" command for the "new-project" page by reading a JSON request with a
 * project name, creating the project through the project management service with the current
 * clients factory, and then navigating back. Other commands go to the base class. IsCreating is
 * true while the creation runs and reaches the view through GetViewData. Errors, including having
 * no connection, are passed to OnError.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Services;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Projects;

public partial class NewProjectViewModel(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader,
    IProjectManagementService projectManagementService)
    : PelsaraClientViewModelBase(messenger, log, environment, configurationReader)
{
    private readonly IProjectManagementService _projectManagementService = projectManagementService;

    [ObservableProperty] private bool _isCreating;

    public override string PageName => "new-project";

    public override object GetViewData()
    {
        return new ViewData(IsCreating);
    }

    public override void HandleCommand(string command, string data)
    {
        // The returned task is discarded so the command returns at once; CreateProject catches its
        // own exceptions.
        if (command == "create_project")
            _ = CreateProject(data);
        else
            base.HandleCommand(command, data);
    }

    private async Task CreateProject(string requestJson)
    {
        if (string.IsNullOrEmpty(requestJson))
            return;

        try
        {
            var request = JsonSerializer.Deserialize<NewProjectRequest>(requestJson);
            // A missing, empty or whitespace-only name is ignored without setting IsCreating or
            // reporting an error.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
                return;

            IsCreating = true;
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
            {
                OnError(new InvalidOperationException("No connection is selected."));
                return;
            }

            await _projectManagementService.CreateProject(
                clientsFactory,
                request.Name.Trim(),
                CancellationToken);

            NavigateBack();
        }
        catch (Exception e)
        {
            OnError(e);
        }
        finally
        {
            // This also runs after the early return for a missing clients factory, so IsCreating
            // is reset on every exit from the try.
            IsCreating = false;
        }
    }

    private record ViewData([property: JsonPropertyName("is_creating")] bool IsCreating);

    private record NewProjectRequest([property: JsonPropertyName("name")] string Name);
}
