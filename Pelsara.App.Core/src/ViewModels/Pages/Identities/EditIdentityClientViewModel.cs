/*
 * Lets the user change an existing identity client's name and allowed scopes. GetViewData builds
 * the view's snapshot from ClientToEdit, and HandleCommand sends "update_client" to an async
 * update. That update raises the saving flag and sends PageStateChanged so the view reads it
 * again. It then calls the operation service and goes back on success or reports the error.
 * ClientToEdit has to be set before the command arrives, or the update does nothing.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ClientRuntime.Configuration.Model;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Identities;

public class EditIdentityClientViewModel : PelsaraClientViewModelBase
{
    private readonly IIdentityClientOperationService _identityClientOperationService;
    private bool _isSaving;

    public EditIdentityClientViewModel(
        IMessenger messenger,
        ILogger log,
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        IIdentityClientOperationService identityClientOperationService)
        : base(messenger, log, environment, configurationReader)
    {
        _identityClientOperationService = identityClientOperationService;
    }

    public Pelsara.IdentityClient.Models.Client? ClientToEdit { get; set; }

    public override string PageName => "edit-client";
    public override string HeaderTitle => "Edit pelsara Client";

    public override object? GetViewData()
    {
        var client = ClientToEdit;
        // A null client or null Roles yields null here, and the "== true" turns that into false,
        // so only a case-insensitive match on the super-admin role id counts.
        var isSuperAdmin = client?.Roles?.Any(r =>
            string.Equals(r, IdentityScopeCatalog.SuperAdminRoleId, System.StringComparison.OrdinalIgnoreCase)) == true;

        return new ViewData(
            ClientId: client?.Id ?? "",
            Name: client?.Name ?? "",
            KnownScopes: IdentityScopeCatalog.Scopes.ToArray(),
            SelectedScopes: client?.AllowedScopes?.ToArray() ?? [],
            IsSuperAdmin: isSuperAdmin,
            IsSaving: _isSaving);
    }

    /// <summary>
    /// The JSON property names are the keys the view reads from this snapshot.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("client_id")] string ClientId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("known_scopes")] KnownScope[] KnownScopes,
        [property: JsonPropertyName("selected_scopes")] string[] SelectedScopes,
        [property: JsonPropertyName("is_super_admin")] bool IsSuperAdmin,
        [property: JsonPropertyName("is_saving")] bool IsSaving);

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "update_client":
                // The task is discarded, so the command returns before the update finishes.
                _ = UpdateClient(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private async Task UpdateClient(string requestJson)
    {
        // An empty payload or a missing ClientToEdit is ignored without any message.
        if (string.IsNullOrEmpty(requestJson) || ClientToEdit is null) return;

        var request = System.Text.Json.JsonSerializer.Deserialize<UpdateClientRequest>(requestJson);
        // A blank name is also dropped, for example {"name":"  "}.
        if (request is null || string.IsNullOrWhiteSpace(request.Name)) return;

        try
        {
            // The flag is set before PageStateChanged so that the refreshed view data shows
            // IsSaving as true.
            _isSaving = true;
            Messenger.Send(new PageStateChanged());
            // A request without "scopes" is sent as an empty array, and the client id is assumed
            // to be non-null.
            await _identityClientOperationService.UpdateClient(ClientToEdit.Id!, request.Name, request.Scopes ?? [], CancellationToken);
            NavigateBack();
        }
        catch (System.Exception e)
        {
            OnError(e);
        }
        finally
        {
            // This runs after success, including the NavigateBack call, and after failure, so the
            // saving flag never stays set.
            _isSaving = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    private record UpdateClientRequest(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("scopes")] string[]? Scopes);
}
