/*
 * Shows one identity client within the "identities" drill section and looks it up by CurrentId in
 * the reader service's client list. Commands select, edit, rotate the key of, or delete a client.
 * Rotate and delete first open confirmation dialogs, and their confirmed messages come back
 * through the Receive overloads. Delete keeps its dialog content in a field until the confirmation
 * arrives, while rotate carries the client id inside its message. After an operation the list is
 * refreshed and PageStateChanged is sent. An IdentityClientsChanged message drops drill ids whose
 * clients no longer exist.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ClientRuntime.Configuration.Model;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Identities;

public class PelsaraClientDetailViewModel : PelsaraDrillDetailViewModelBase,
    IRecipient<IdentityClientsChanged>,
    IRecipient<DeleteIdentityClientsConfirmedMessage>,
    IRecipient<RotateIdentityClientKeyConfirmedMessage>
{
    private readonly IIdentityClientReaderService _identityClientReaderService;
    private readonly IIdentityClientOperationService _identityClientOperationService;

    /// <summary>
    /// Holds the delete dialog's content from RequestDeleteConfirmation until Receive, which clears
    /// it on every confirmation message.
    /// </summary>
    private DeleteIdentityClientsContent? _pendingDeleteContent;

    public PelsaraClientDetailViewModel(
        IMessenger messenger,
        ILogger log,
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        IIdentityClientReaderService identityClientReaderService,
        IIdentityClientOperationService identityClientOperationService)
        : base(messenger, log, environment, configurationReader)
    {
        _identityClientReaderService = identityClientReaderService;
        _identityClientOperationService = identityClientOperationService;
    }

    public string? ClientId { get; set; }

    public override string PageName => "client";
    protected override string SectionPath => "identities";
    protected override string? InitialId => ClientId;
    /// <summary>
    /// Falls back to "Client" when there is no current id or the id is not in the loaded list.
    /// </summary>
    public override string HeaderTitle => ResolveClient()?.Value.Name ?? "Client";

    private ObservableIdentityClient? ResolveClient()
    {
        // Reads the reader service's current list, so this returns null once a client is gone,
        // even before DropVanished runs.
        return CurrentId is null ? null : _identityClientReaderService.Clients.FirstOrDefault(c => c.Id == CurrentId);
    }

    private bool ClientExists(string id) => _identityClientReaderService.Clients.Any(c => c.Id == id);

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "select_client":
                Drill(data);
                break;
            case "edit_client":
                EditClient(data);
                break;
            case "rotate_key":
                RequestRotateConfirmation(data);
                break;
            case "delete_client":
                RequestDeleteConfirmation(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private void EditClient(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        var client = _identityClientReaderService.Clients.FirstOrDefault(c => c.Id == clientId);
        if (client == null) return;

        // The client's value object goes along as the navigation payload for the edit-client page.
        Messenger.Send(new GotoPathMessage(["identities", "edit-client"], client.Value));
    }

    private void RequestDeleteConfirmation(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        var client = _identityClientReaderService.Clients.FirstOrDefault(c => c.Id == clientId);
        // No dialog opens for an unknown client or one whose CanDelete is false.
        if (client == null || !client.CanDelete) return;

        // Single-item content that reuses the bulk delete template, with the client's name as the
        // confirmation phrase.
        var content = new DeleteIdentityClientsContent
        {
            ItemIds = [client.Id],
            ItemNames = [client.Value.Name],
            IsMultiple = false,
            ConfirmationPhrase = client.Value.Name
        };
        _pendingDeleteContent = content;

        this.ShowConfirmationDialog(
            "Delete client",
            content,
            new DeleteIdentityClientsConfirmedMessage(),
            "Delete",
            "Cancel",
            contentTemplateKey: "BulkDeleteTemplate",
            canConfirm: obj =>
            {
                // Confirmation is allowed only when the content is valid; otherwise the error is
                // marked and false is returned.
                if (obj is not DeleteIdentityClientsContent dialogData) return false;
                if (dialogData.IsValid) return true;
                dialogData.ValidateAndMarkError();
                return false;
            });
    }

    public void Receive(DeleteIdentityClientsConfirmedMessage message)
    {
        var content = _pendingDeleteContent;
        // The field is cleared before Confirmed is checked, so a cancel also throws the content
        // away and a later message cannot reuse it.
        _pendingDeleteContent = null;

        if (message.Confirmed && content is not null)
        {
            // Single-client content, so only the first id is used.
            _ = DeleteClient(content.ItemIds.FirstOrDefault());
        }
    }

    private async Task DeleteClient(string? clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        try
        {
            // Existence and CanDelete are checked again because the list may have changed while
            // the dialog was open.
            var client = _identityClientReaderService.Clients.FirstOrDefault(c => c.Id == clientId);
            if (client == null || !client.CanDelete)
                return;

            await _identityClientOperationService.DeleteClient(clientId, CancellationToken);
        }
        catch (System.Exception e)
        {
            OnError(e);
        }
        finally
        {
            // This runs even after a failure or the early return above, so the list always reloads
            // from the service.
            await _identityClientReaderService.RefreshClients(CancellationToken);
            this.Messenger.Send(new PageStateChanged());
        }
    }

    private void RequestRotateConfirmation(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        var client = _identityClientReaderService.Clients.FirstOrDefault(c => c.Id == clientId);
        if (client == null) return;

        // The extra warning is added only for the client this app is connected as; other clients
        // get an empty suffix.
        var warning = client.IsCurrent
            ? "\n\nThis is the client this app is connected as. Rotating its key will sign you out " +
              "until you reconfigure the connection with the new key."
            : "";

        this.ShowConfirmationDialog(
            "Rotate client key",
            $"Generate a new key for \"{client.Value.Name}\" ({client.Id})?\n\n" +
            $"The current key stops working immediately. You will be shown the new key once." + warning,
            new RotateIdentityClientKeyConfirmedMessage { ClientId = clientId },
            "Rotate key",
            "Cancel");
    }

    public void Receive(RotateIdentityClientKeyConfirmedMessage message)
    {
        // A cancelled dialog does nothing.
        if (!message.Confirmed) return;
        _ = RotateKey(message.ClientId);
    }

    private async Task RotateKey(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        try
        {
            var result = await _identityClientOperationService.RotateKey(clientId, CancellationToken);
            var endpoints = _identityClientOperationService.GetCurrentEndpoints();

            // The secret dialog opens before the list is refreshed, so a failed or cancelled refresh
            // cannot lose the new key; the key appears only in this dialog and is not kept on the
            // view model.
            this.ShowConfirmationDialog(
                "New key generated",
                new ShowClientSecretContent
                {
                    ClientId = result.Id,
                    ClientName = result.Name,
                    Key = result.Key,
                    IdentityEndpoint = endpoints.IdentityEndpoint,
                    ComputeEndpoint = endpoints.ComputeEndpoint,
                    IsCreated = false
                },
                new ClientSecretDialogClosed(),
                "Done", "",
                contentTemplateKey: "ShowClientSecretTemplate");

            // An error in the refresh still goes to OnError, but the key dialog is already open by
            // then.
            await _identityClientReaderService.RefreshClients(CancellationToken);
            this.Messenger.Send(new PageStateChanged());
        }
        catch (System.Exception e)
        {
            OnError(e);
        }
    }

    public void Receive(IdentityClientsChanged message)
    {
        // Nothing is pruned while the page is leaving or while the list is still loading, so a
        // partly loaded list cannot drop valid ids.
        if (Leaving || message.Loading)
            return;

        // ClientExists is the predicate, so ids that are not in the refreshed list are dropped.
        DropVanished(ClientExists);
    }

    private record ViewData(
        [property: JsonPropertyName("client")] ObservableIdentityClient? Client,
        [property: JsonPropertyName("known_scopes")] KnownScope[] KnownScopes);

    /// <summary>
    /// Client is null when the current id does not resolve, and the view gets the full scope
    /// catalog either way.
    /// </summary>
    public override object? GetViewData()
    {
        return new ViewData(
            Client: ResolveClient(),
            KnownScopes: IdentityScopeCatalog.Scopes.ToArray());
    }
}
