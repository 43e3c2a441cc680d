/*
 * Backs the identities page by mirroring the reader service's client list into ResourceCollection
 * and handing the view a snapshot through the JSON-named ViewData record. Page commands open child
 * views or start a two-step delete. RequestDeleteConfirmation stores the chosen clients in
 * _pendingDeleteContent and shows a dialog. The DeleteIdentityClientsConfirmedMessage receiver
 * takes that field and deletes the clients. IdentityClientsChanged messages update the loading
 * flag and, once loading is false, replace the collection again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityClient.Models;
using Microsoft.Extensions.Logging;
using Client = Pelsara.IdentityClient.Models.Client;

namespace Pelsara.App.ViewModels.Pages.Identities
{
    public class IdentitiesViewModel :
        PelsaraResourceViewModelBase<ObservableIdentityClient>,
        IRecipient<IdentityClientsChanged>,
        IRecipient<DeleteIdentityClientsConfirmedMessage>
    {
        private readonly IIdentityClientReaderService _identityClientReaderService;
        private readonly IIdentityClientOperationService _identityClientOperationService;
        private readonly IViewModelFactory _viewModelFactory;
        /// <summary>
        /// Links a delete request to its confirmation message. Each request sets it and each
        /// received message clears it, so a later message with no new request deletes nothing.
        /// </summary>
        private DeleteIdentityClientsContent? _pendingDeleteContent;

        public IdentitiesViewModel(
            IMessenger messenger,
            IPelsaraConfigurationReaderService configurationReaderService,
            IIdentityClientReaderService identityClientReaderService,
            IIdentityClientOperationService identityClientOperationService,
            IOperationMonitorService operationMonitorService,
            ISettings settings,
            ILogger log,
            Pelsara.IdentityModel.Clients.IEnvironment environment,
            IViewModelFactory vmFactory)
            : base(messenger, log, environment, configurationReaderService, operationMonitorService, settings)
        {
            _identityClientReaderService = identityClientReaderService;
            _identityClientOperationService = identityClientOperationService;
            _viewModelFactory = vmFactory;
        }

        protected override async Task LoadResourcesAsync()
        {
            try
            {
                // Dispatcher.Invoke runs the replacement synchronously on the UI thread. The
                // cached clients therefore appear before the refresh is awaited.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResourceCollection
                        .ReplaceWith(_identityClientReaderService.Clients);
                    
                });
                
                // Any exception from the refresh or the dispatcher call is only logged at debug
                // level, so a failed load leaves the cached list in place.
                await _identityClientReaderService.RefreshClients(CancellationToken);
                
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "Load identity clients failed");
            }

        }

        public override object GetViewData()
        {
            // Each collection is copied with ToArray, so the view gets the state as it was when
            // this call ran.
            return new ViewData(
                CurrentClient,
                _identityClientReaderService.ClientAuthFailed,
                Clients.ToArray(),
                ResourceCollection.ToArray(),
                IsLoadingResources,
                IdentityScopeCatalog.Scopes.ToArray());
        }

        protected override IPageViewModel CreateChildView(string page, object? state)
        {
            // Unknown page names fall through to the base class.
            return page switch
            {
                "new-client" => _viewModelFactory.CreateViewModel<NewIdentityClientViewModel>(),
                "edit-client" => CreateEditVM(),
                "client" => CreateClientDetailVM(),
                _ => base.CreateChildView(page, state),
            };

            IPageViewModel CreateEditVM()
            {
                var vm = _viewModelFactory.CreateViewModel<EditIdentityClientViewModel>();
                // If state is not a Client, the cast yields null and the edit view gets no client.
                vm.ClientToEdit = state as Client;
                return vm;
            }

            IPageViewModel CreateClientDetailVM()
            {
                var vm = _viewModelFactory.CreateViewModel<PelsaraClientDetailViewModel>();
                vm.ClientId = state as string;
                return vm;
            }
        }

        public override void HandleCommand(string command, string data)
        {
            switch (command)
            {
                case "new_client":
                    NavigateToChildView("new-client", null);
                    break;
                case "select_client":
                    // An empty id does nothing instead of opening a detail page with no client.
                    if (!string.IsNullOrEmpty(data))
                        NavigateToChildView("client", data);
                    break;
                case "delete_clients":
                    RequestDeleteConfirmation(data);
                    break;
                default:
                    base.HandleCommand(command, data);
                    break;
            }
        }

        /// <summary>
        /// data is expected to be a JSON array of client ids, such as ["a","b"]. Empty data,
        /// invalid JSON, a JSON null, an empty array, or ids with no deletable match all return
        /// quietly without opening a dialog.
        /// </summary>
        private void RequestDeleteConfirmation(string data)
        {
            if (string.IsNullOrEmpty(data))
                return;

            string[] ids;
            try
            {
                ids = JsonSerializer.Deserialize<string[]>(data) ?? [];
            }
            catch
            {
                return;
            }

            if (ids.Length == 0)
                return;

            // Filtering runs over the collection, not over ids, so an id listed twice still yields
            // one client. Unknown ids and clients with CanDelete false are dropped.
            var matchedClients = ResourceCollection
                .Where(c => ids.Contains(c.Id) && c.CanDelete)
                .ToList();
            
            if (matchedClients.Count == 0)
                return;

            var isMultiple = matchedClients.Count > 1;
            var content = new DeleteIdentityClientsContent
            {
                ItemIds = matchedClients.Select(c => c.Id).ToArray(),
                ItemNames = matchedClients.Select(c => c.Value.Name).ToArray(),
                IsMultiple = isMultiple,
                ConfirmationPhrase = isMultiple ? "delete" : matchedClients[0].Value.Name,
            };
            _pendingDeleteContent = content;

            var title = isMultiple ? $"Delete {matchedClients.Count} clients" : "Delete client";
            ShowConfirmationDialog(
                title,
                content,
                new DeleteIdentityClientsConfirmedMessage(),
                "Delete",
                "Cancel",
                contentTemplateKey: "BulkDeleteTemplate",
                canConfirm: obj =>
                {
                    if (obj is not DeleteIdentityClientsContent c)
                        return false;
                    if (c.IsValid)
                        return true;
                    c.ValidateAndMarkError();
                    return false;
                });
        }

        public void Receive(DeleteIdentityClientsConfirmedMessage message)
        {
            // The field is read and cleared before Confirmed is checked, so a cancelled dialog
            // also discards the pending content.
            var content = _pendingDeleteContent;
            _pendingDeleteContent = null;
            if (message.Confirmed && content is not null)
                _ = DeleteClients(content.ItemIds);
        }

        private async Task DeleteClients(string[] clientIds)
        {
            var errors = new List<Exception>();
            try
            {
                foreach (var clientId in clientIds)
                {
                    try
                    {
                        // Each id is looked up again because the collection may have been replaced
                        // since the dialog opened. Clients that are gone or no longer deletable
                        // are skipped.
                        var client = ResourceCollection
                            .FirstOrDefault(c => c.Id == clientId);
                        if (client is null || !client.CanDelete)
                            continue;

                        await _identityClientOperationService
                            .DeleteClient(clientId, CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded and the loop goes on, so one failed deletion does
                        // not stop the rest.
                        errors.Add(ex);
                    }
                }
            }
            finally
            {
                // The list is refreshed and PageStateChanged is sent whether or not any deletion
                // failed.
                await _identityClientReaderService.RefreshClients(CancellationToken);
                Messenger.Send(new PageStateChanged());
            }

            if (errors.Count > 0)
            {
                // A single failure is reported as it is, while several are wrapped in one
                // AggregateException.
                OnError(errors.Count == 1
                    ? errors[0]
                    : new AggregateException(errors));
            }
        }

        public void Receive(IdentityClientsChanged message)
        {
            IsLoadingResources = message.Loading;
            if (!message.Loading)
            {
                // The collection is left alone while loading is true and replaced only when
                // loading ends.
                ResourceCollection
                    .ReplaceWith(_identityClientReaderService.Clients);
            }
        }

        public override string PageName => "identities";

        /// <summary>
        /// Property names are fixed by JsonPropertyName. NoAuthorization carries the reader
        /// service's ClientAuthFailed value.
        /// </summary>
        record ViewData(
            [property: JsonPropertyName("current_client")] ClientWithConfiguration CurrentClient,
            [property: JsonPropertyName("no_auth")] bool?  NoAuthorization,
            [property: JsonPropertyName("clients")] ClientWithConfiguration[] Clients,
            [property: JsonPropertyName("identity_clients")] ObservableIdentityClient[] IdentityClients,
            [property: JsonPropertyName("is_loading")] bool IsLoading,
            [property: JsonPropertyName("known_scopes")] KnownScope[] KnownScopes);
    }
}
