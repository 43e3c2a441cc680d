/*
 * Creates a new identity client from a JSON request sent by the view with the "create_client"
 * command. The service returns the client's id, name and key; if the request asks for it, the
 * client is also saved as a local connection and the page navigates back at once. Otherwise, or
 * when saving the connection fails, a confirmation dialog shows the key, and its Done response
 * arrives as ClientSecretDialogClosed, which navigates back. _isCreating is the only state and is
 * always cleared once a parsed request finishes.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Identities;

public class NewIdentityClientViewModel : PelsaraClientViewModelBase,
    IRecipient<ClientSecretDialogClosed>
{
    private readonly IIdentityClientOperationService _identityClientOperationService;
    private readonly IConnectionManagementService _connectionManagementService;

    private bool _isCreating;

    public NewIdentityClientViewModel(
        IMessenger messenger, ILogger log,
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        IIdentityClientOperationService identityClientOperationService,
        IConnectionManagementService connectionManagementService)
        : base(messenger, log, environment, configurationReader)
    {
        _identityClientOperationService = identityClientOperationService;
        _connectionManagementService = connectionManagementService;
    }

    public override string PageName => "new-client";

    public override string HeaderTitle => "New pelsara Client";

    public override object GetViewData()
    {
        // The form data is always blank; only the scope catalog and IsCreating come from live
        // state.
        return new ViewData(
            Name: "",
            KnownScopes: IdentityScopeCatalog.Scopes.ToArray(),
            SelectedScopes: [],
            IsSuperAdmin: false,
            IsCreating: _isCreating);
    }

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "create_client":
                // Not awaited; the outcome reaches the view through PageStateChanged, the dialog
                // or navigation.
                _ = CreateClient(data);
                return;
        }

        base.HandleCommand(command, data);
    }

    private async Task CreateClient(string requestJson)
    {
        // Empty input, a null result or a blank name ends here without changing state or showing a
        // message.
        if (string.IsNullOrEmpty(requestJson))
            return;

        var request = JsonSerializer.Deserialize<CreateClientRequest>(requestJson);

        if (request == null || string.IsNullOrWhiteSpace(request.Name))
            return;

        try
        {
            _isCreating = true;
            Messenger.Send(new PageStateChanged());

            // Scopes may be null when the JSON omits "scopes", so an empty array is passed
            // instead.
            var result = await _identityClientOperationService.CreateClient(
                request.Name, request.Scopes ?? [], request.IsSuperAdmin,
                CancellationToken);

            if (request.AddAsConnection)
            {
                try
                {
                    await _connectionManagementService.AddCurrentConnectionClientAsync(
                        result.Id, result.Name, result.Key, request.SetAsDefault,
                        CancellationToken);

                    // The key dialog is skipped on this path; the finally block still runs and
                    // clears _isCreating.
                    NavigateBack();
                    return;
                }
                catch (Exception ex)
                {
                    // The client was created in pelsara; only the local connection profile failed.
                    // Surface it inline so the key still gets shown.
                    OnError(ex);
                }
            }

            // Reached when no connection was requested or adding it failed, so the key is still
            // shown.
            var endpoints = _identityClientOperationService.GetCurrentEndpoints();
            // The ClientSecretDialogClosed passed as confirmResponse is what Receive handles to
            // navigate back after Done.
            ShowConfirmationDialog(
                title: "Client created",
                content: new ShowClientSecretContent
                {
                    ClientId = result.Id,
                    ClientName = result.Name,
                    Key = result.Key,
                    IdentityEndpoint = endpoints.IdentityEndpoint,
                    ComputeEndpoint = endpoints.ComputeEndpoint,
                    IsCreated = true
                },
                confirmResponse: new ClientSecretDialogClosed(),
                closeButtonText: "",
                primaryButtonText: "Done",
                contentTemplateKey: "ShowClientSecretTemplate");
            return;
        }
        catch (Exception ex)
        {
            // Catches a failed creation or dialog setup; no key exists to show in that case.
            OnError(ex);
        }
        finally
        {
            // Runs on every path after parsing, including the early return after NavigateBack.
            _isCreating = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    public void Receive(ClientSecretDialogClosed message)
    {
        NavigateBack();
    }

    /// <summary>
    /// Fields missing from the request JSON keep their defaults: false for the flags and null for
    /// Name or Scopes.
    /// </summary>
    private record CreateClientRequest(
        [property: JsonPropertyName("name")]
        string Name,
        [property: JsonPropertyName("scopes")]
        string[] Scopes,
        [property: JsonPropertyName("is_super_admin")]
        bool IsSuperAdmin,
        [property: JsonPropertyName("add_as_connection")]
        bool AddAsConnection,
        [property: JsonPropertyName("set_as_default")]
        bool SetAsDefault);

    private record ViewData(
        [property: JsonPropertyName("name")]
        string Name,
        [property: JsonPropertyName("known_scopes")]
        KnownScope[] KnownScopes,
        [property: JsonPropertyName("selected_scopes")]
        string[] SelectedScopes,
        [property: JsonPropertyName("is_super_admin")]
        bool IsSuperAdmin,
        [property: JsonPropertyName("is_creating")]
        bool IsCreating);
}
