/*
 * Backs a page that lists catlet specifications for the current client and turns string commands
 * from the view into client switching, navigation to detail or wizard views, and deletion.
 * RefreshAll runs on activation, on a client change and on the refresh command: it copies the
 * client list, refreshes clients, reloads specifications, and then consumes a create-and-return
 * intent left in the shared navigation state. Deletion shows a confirmation dialog, and the
 * resulting DeleteSpecificationsConfirmedMessage arrives back through the messenger before any id
 * is deleted. OperationCompleted reloads the list and retries a pending selection, and GetViewData
 * packs the state into a JSON-named record.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dbosoft.MVVM;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Catlets;

/// <summary>
/// Handles three message types through IRecipient, so messenger traffic can trigger refreshes and
/// deletions at any time after construction.
/// </summary>
public class SpecificationsViewModel : PelsaraClientViewModelBase,
    IRecipient<CurrentPelsaraClientChanged>,
    IRecipient<DeleteSpecificationsConfirmedMessage>,
    IRecipient<OperationCompleted>
{
    private readonly ICatletSpecificationReaderService _specReader;
    private readonly ICatletSpecificationOperationService _specOpService;
    private readonly ISpecificationNavigationState _specNavState;
    private readonly IViewModelFactory _vmFactory;

    /// <summary>
    /// Set from ConfigurationReader.CurrentClient during refresh and from
    /// CurrentPelsaraClientChanged.
    /// </summary>
    private ClientWithConfiguration? _currentClient;
    /// <summary>
    /// Used to resolve the ids sent with set_current_client; its contents are replaced on the UI
    /// dispatcher.
    /// </summary>
    private readonly ObservableCollection<ClientWithConfiguration> _clients;
    private bool _isLoading;

    /// <summary>
    /// Starts empty so lookups and GetViewData work before the first load; it is replaced only
    /// after a successful list call.
    /// </summary>
    private CatletSpecification[] _specifications = [];

    private bool _specsSupported;
    private bool _specsAuthFailed;
    /// <summary>
    /// Id waiting to be opened once it appears in _specifications; cleared after navigating, when a
    /// child view is already open, or on deactivation.
    /// </summary>
    private string? _pendingSpecSelection;

    public SpecificationsViewModel(IMessenger messenger, ILogger log, IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader, ICatletSpecificationReaderService catletSpecificationReaderService,
        ICatletSpecificationOperationService catletSpecificationOperationService, ISpecificationNavigationState specNavState, IViewModelFactory vmFactory)
        : base(messenger, log, environment, configurationReader)
    {
        _specReader = catletSpecificationReaderService;
        _specOpService = catletSpecificationOperationService;
        _specNavState = specNavState;
        _vmFactory = vmFactory;
        _clients = new ObservableCollection<ClientWithConfiguration>();
    }

    public override string PageName => "specs";
    public override string HeaderTitle => "Specifications";

    protected override void OnActivated()
    {
        base.OnActivated();
        // Fire-and-forget is acceptable here because RefreshAll catches its own exceptions.
        _ = RefreshAll();
    }

    private async Task RefreshAll()
    {
        // PageStateChanged is sent before and after loading, so the view first sees is_loading
        // true and then false.
        _isLoading = true;
        Messenger.Send(new PageStateChanged());
        try
        {
            // Invoke blocks until the delegate has run on the UI thread, so the observable
            // collection is filled before the awaits below.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _clients.ReplaceWith(ConfigurationReader.Clients);
                _currentClient = ConfigurationReader.CurrentClient;
            });

            await ConfigurationReader.RefreshClients(CancellationToken);
            await RefreshSpecificationsAsync();
            // Runs after the specifications load so that the pending id can be found in the fresh
            // list.
            ConsumeSpecificationCreateIntent();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the finally block still clears the loading flag.
            Logger.LogDebug(ex, "Refresh specifications failed");
        }
        finally
        {
            _isLoading = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    private async Task RefreshSpecificationsAsync()
    {
        try
        {
            // On failure the previous list and the support and auth flags stay as they were.
            var specs = await _specReader.ListSpecificationsAsync(CancellationToken);
            _specifications = specs.ToArray();
            _specsSupported = _specReader.SpecsSupported;
            _specsAuthFailed = _specReader.ClientAuthFailed;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Load catlet specifications failed");
        }
    }
    
    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        IPageViewModel CreateSpecDetailVM()
        {
            var vm = _vmFactory.CreateViewModel<SpecificationDetailViewModel>();

            // Explicit state wins; otherwise the spec stored in navigation state is used once and
            // then cleared.
            vm.Specification = (state as CatletSpecification) ?? _specNavState.EditingSpecification;
            _specNavState.EditingSpecification = null;
            return vm;
        }

        IPageViewModel CreateWizardVM()
        {
            var vm = _vmFactory.CreateViewModel<NewCatletViewModel>();
            // Null state opens the wizard for a new catlet; a specification opens it in edit mode.
            vm.EditSpecification = state as CatletSpecification;
            return vm;
        }

        return page switch
        {
            "spec" => CreateSpecDetailVM(),
            "new-catlet" => CreateWizardVM(),
            _ => base.CreateChildView(page, state)
        };
    }

    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "set_current_client":
            {
                // Scoped data must match both configuration and id; anything else is treated as a
                // bare client id, and no match passes null to SetCurrentClient.
                if (data != null && ConnectionScope.TryParse(data, out var configuration, out var clientId))
                {
                    var client = _clients.FirstOrDefault(x => x.Configuration == configuration && x.Id == clientId);
                    ConfigurationReader.SetCurrentClient(client);
                }
                else
                {
                    var client = _clients.FirstOrDefault(x => x.Id == data);
                    ConfigurationReader.SetCurrentClient(client);
                }

                break;
            }

            case "refresh":
                _ = RefreshAll();
                break;
            case "select_specification":
                SelectSpecification(data);
                break;
            case "new_specification":
                NavigateToChildView("new-catlet", null);
                break;
            case "edit_specification":
                EditSpecification(data);
                break;
            case "delete_specifications":
                DeleteSpecifications(data);
                break;
            case "navigate_catlets":
                Messenger.Send(new GotoPathMessage(["catlets"], data));
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private void SelectSpecification(string? specificationId)
    {
        var spec = _specifications.FirstOrDefault(s => s.Id == specificationId);
        if (spec is null) return;
        NavigateToChildView("spec", spec);
    }

    private void EditSpecification(string? specificationId)
    {
        var spec = _specifications.FirstOrDefault(s => s.Id == specificationId);
        if (spec is null) return;
        NavigateToChildView("new-catlet", spec);
    }

    private void DeleteSpecifications(string? data)
    {
        // Expects a JSON string array such as ["a","b"]; malformed or empty input makes this a
        // no-op.
        var ids = ParseIdArray(data);
        if (ids.Count == 0) return;

        // Ids not in the loaded list are dropped: ["a","x"] with only "a" loaded gives one
        // selected spec and the single-item dialog.
        var selected = _specifications.Where(s => ids.Contains(s.Id)).ToList();
        if (selected.Count == 0) return;

        var isMultiple = selected.Count > 1;
        var item = new DeleteSpecificationsContent
        {
            ItemIds = selected.Select(s => s.Id!).ToArray(),
            ItemNames = selected.Select(s => s.Name!).ToArray(),
            IsMultiple = isMultiple,
            ConfirmationPhrase = isMultiple ? "delete" : selected[0].Name!,
        };

        // For three selected specs the title reads "Delete 3 specifications".
        ShowConfirmationDialog(isMultiple ? $"Delete {selected.Count} specifications" : "Delete specification", item,
            new DeleteSpecificationsConfirmedMessage { SpecificationIds = item.ItemIds },
            "Delete", "Cancel",
            "BulkDeleteTemplate",
            obj =>
            {
                // Returns true only when the content is valid; otherwise it marks the error and
                // returns false.
                if (obj is not DeleteSpecificationsContent content) return false;
                if (content.IsValid) return true;
                content.ValidateAndMarkError();
                return false;
            });
    }

    private async Task DeleteSpecificationsConfirmed(string[] specificationIds)
    {
        // Every id is attempted even after a failure; errors are collected instead of stopping the
        // loop.
        var errors = new List<Exception>();

        foreach (var id in specificationIds)
        {
            try
            {
                await _specOpService.DeleteAsync(id, false, CancellationToken);
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        // A single error is passed on unchanged, while several are wrapped in one
        // AggregateException.
        if (errors.Count > 0)
            OnError(errors.Count == 1 ? errors[0] : new AggregateException(errors));
    }

    private static List<string> ParseIdArray(string? data)
    {
        // Whitespace input, or JSON that deserializes to null, also yields an empty list.
        if (string.IsNullOrWhiteSpace(data)) return new List<string>();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(data) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    private void ConsumeSpecificationCreateIntent()
    {
        if (!_specNavState.ReturnToSpecifications) return;
        // The flag and id are cleared at once, so later refreshes do not repeat the navigation.
        _specNavState.ReturnToSpecifications = false;
        _pendingSpecSelection = _specNavState.PendingSpecificationId;
        _specNavState.PendingSpecificationId = null;

        TrySelectPendingSpec();
    }

    private void TrySelectPendingSpec()
    {
        if (_pendingSpecSelection is null) return;
        // An open child view takes precedence, so the pending selection is dropped rather than
        // replacing it.
        if (CurrentChildView is not null)
        {
            _pendingSpecSelection = null;
            return;
        }

        var spec = _specifications.FirstOrDefault(s => s.Id == _pendingSpecSelection);
        // An id not yet listed stays pending; the OperationCompleted handler retries it after
        // reloading.
        if (spec is null) return;

        _pendingSpecSelection = null;
        NavigateToChildView("spec", spec);
    }

    protected override void OnDeactivated()
    {
        // Clearing here prevents a stale selection or edit target from being used on the next
        // activation.
        _pendingSpecSelection = null;
        _specNavState.EditingSpecification = null;
        base.OnDeactivated();
    }

    public override object GetViewData()
    {
        // _specsAuthFailed is exposed under the name specs_no_auth.
        return new ViewData(_currentClient, _specsAuthFailed,
            _clients.ToArray(), _isLoading, _specsSupported,
            _specifications, NavigationTarget);
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // The client field is updated before the refresh, so view data taken during loading
        // already shows the new client.
        _currentClient = message.NewClient;
        _ = RefreshAll();
    }

    public void Receive(DeleteSpecificationsConfirmedMessage message)
    {
        // Unconfirmed dialogs are ignored.
        if (message.Confirmed)
            _ = DeleteSpecificationsConfirmed(message.SpecificationIds);
    }

    /// <summary>
    /// async void fits the message handler signature; RefreshSpecificationsAsync catches its own
    /// errors, so nothing escapes this await.
    /// </summary>
    public async void Receive(OperationCompleted message)
    {
        await RefreshSpecificationsAsync();
        TrySelectPendingSpec();
        Messenger.Send(new PageStateChanged());
    }

    /// <summary>
    /// JsonPropertyName fixes the snake_case keys the view reads.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("current_client")] ClientWithConfiguration? CurrentClient,
        [property: JsonPropertyName("specs_no_auth")] bool SpecsNoAuthorization,
        [property: JsonPropertyName("clients")] ClientWithConfiguration[] Clients,
        [property: JsonPropertyName("is_loading")] bool IsLoading,
        [property: JsonPropertyName("api_supports_specs")] bool ApiSupportsSpecs,
        [property: JsonPropertyName("specifications")] CatletSpecification[] Specifications,
        [property: JsonPropertyName("navigation_target")] string? NavigationTarget);
}

/// <summary>
/// Carries an environment name, a catlet id and an observable catlet under snake_case JSON keys.
/// </summary>
public record SpecDeploymentData(
    [property: JsonPropertyName("environment")] string? Environment,
    [property: JsonPropertyName("catlet_id")] string? CatletId,
    [property: JsonPropertyName("catlet")] ObservableCatlet Catlet);
