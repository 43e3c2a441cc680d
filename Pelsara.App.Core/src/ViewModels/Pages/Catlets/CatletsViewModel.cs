/*
 * Backs the catlets page by loading the catlet list, checking API compatibility through
 * IsCompatibleAsync(1, 2) and packing the page state into a ViewData record for the view. The view
 * sends commands as string pairs to HandleCommand, which navigates to child pages, opens dialogs
 * or starts operations through the operation service. Stop and delete first show a confirmation
 * dialog that carries a typed response message, and the matching Receive overloads act on it only
 * when Confirmed is set. The _specsSupported flag is set during LoadResourcesAsync and stays false
 * until then, so the commands it gates do nothing before the first load.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Catlets;

#nullable enable

/// <summary>
/// Receives CatletsChanged to refresh the list, and receives the stop and delete confirmation
/// messages built by the Request*Confirmation methods to carry out those operations.
/// </summary>
public class CatletsViewModel : PelsaraResourceViewModelBase<ObservableCatlet>,
    IRecipient<CatletsChanged>,
    IRecipient<StopCatletConfirmedMessage>,
    IRecipient<DeleteCatletConfirmedMessage>
{
    private readonly UserInfo _userInfo;
    private readonly ICatletReaderService _catletReaderService;
    private readonly ICatletOperationService _catletOperationService;
    private readonly ICatletSpecificationReaderService _catletSpecificationReaderService;
    private readonly IComputeApiVersionService _computeApiVersionService;
    /// <summary>
    /// Shared navigation state that passes flags and the specification being edited to later
    /// child-view creation; DeployWithoutSpecification is set by a command and cleared once
    /// CreateChildView consumes it.
    /// </summary>
    private readonly ISpecificationNavigationState _specNavigationState;
    private readonly IViewModelFactory _viewModelFactory;
    /// <summary>
    /// Null until GetDefaultProjectIdAsync has run during a load; it is passed straight through to
    /// the view.
    /// </summary>
    private string? _defaultProjectId;
    /// <summary>
    /// Result of the API compatibility check, and false until a load succeeds that far; the same
    /// value feeds three separate capability flags in ViewData.
    /// </summary>
    private bool _specsSupported;
    /// <summary>
    /// Starts as an empty array rather than null, so CatletSpecificationMap and the
    /// edit_specification lookup work before any load and after a failed one.
    /// </summary>
    private IReadOnlyList<CatletSpecification> _specifications = Array.Empty<CatletSpecification>();

    public CatletsViewModel(UserInfo userInfo, IMessenger messenger, IPelsaraConfigurationReaderService configurationReaderService,
        ICatletReaderService catletReaderService,
        ICatletOperationService catletOperationService,
        ICatletSpecificationReaderService catletSpecificationReaderService,
        IComputeApiVersionService apiVersionService, 
        IOperationMonitorService operationMonitorService, ISettings settings, ILogger log, 
        IEnvironment environment, ISpecificationNavigationState specNavState, IViewModelFactory vmFactory) 
        : base(messenger, log, environment, configurationReaderService, operationMonitorService, settings)
    {
        _userInfo = userInfo;
        _catletReaderService = catletReaderService;
        _catletOperationService = catletOperationService;
        _catletSpecificationReaderService = catletSpecificationReaderService;
        _computeApiVersionService = apiVersionService;
        _specNavigationState = specNavState;
        _viewModelFactory = vmFactory;
    }

    /// <summary>
    /// Builds a map from catletId → specification id for all deployments
    /// that have a non-empty CatletId.
    /// </summary>
    private IReadOnlyDictionary<string, string> CatletSpecificationMap() =>
        _specifications
            .SelectMany(s => s.Deployments, (s, d) => (CatletId: d.CatletId, SpecId: s.Id))
            .Where(x => !string.IsNullOrEmpty(x.CatletId))
            .GroupBy(x => x.CatletId!)
            .ToDictionary(g => g.Key, g => g.First().SpecId);

    /// <summary>
    /// Shows the already cached catlets first, then refreshes and loads dependent data in order.
    /// Any exception is logged at debug level and swallowed, so the steps after the failing one are
    /// skipped for this load.
    /// </summary>
    protected override async Task LoadResourcesAsync()
    {
        try
        {
            // Invoked on the application dispatcher so the collection replacement happens on the
            // UI thread whatever thread calls this method.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ResourceCollection.ReplaceWith(_catletReaderService.Catlets);
            });

            await _catletReaderService.RefreshCatlets(CancellationToken);
            // Must run before LoadCatletSpecificationsAsync, which returns an empty list when this
            // flag is false.
            _specsSupported = await _computeApiVersionService.IsCompatibleAsync(1, 2, CancellationToken);
            Messenger.Send(new CatletSpecsSupportChanged(_specsSupported));

            await LoadCatletSpecificationsAsync();
            _defaultProjectId = await GetDefaultProjectIdAsync();

            // Sent only after the flag, specifications and default project id are all set, so a
            // view refresh sees consistent data.
            Messenger.Send(new PageStateChanged());

            // This flag only ever changes from false to true here, and it is saved once the
            // refreshed list contains at least one catlet.
            if (!Settings.HasCreatedCatlets && _catletReaderService.Catlets.Any())
            {
                Settings.HasCreatedCatlets = true;
                Settings.Save();
            }
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "Load catlets failed");
        }
    }

    /// <summary>
    /// Has its own catch that falls back to an empty list, so a failed specification listing does
    /// not abort the rest of LoadResourcesAsync.
    /// </summary>
    private async Task LoadCatletSpecificationsAsync()
    {
        if (!_specsSupported)
        {
            _specifications = Array.Empty<CatletSpecification>();
            return;
        }

        try
        {
            _specifications = await _catletSpecificationReaderService.ListSpecificationsAsync(CancellationToken);
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "Load catlet specifications failed");
            _specifications = Array.Empty<CatletSpecification>();
        }
    }

    /// <summary>
    /// Drops operations whose CatletOperationType is Other, leaving only catlet operations in the
    /// pending list.
    /// </summary>
    protected override ComputeOperation[] FilterPendingOperations(ComputeOperation[] operations)
    {
        return operations
            .Where(x => x.CatletOperationType != CatletOperationType.Other)
            .ToArray();
    }

    /// <summary>
    /// Maps page keys to new view models and passes unknown keys to the base class.
    /// </summary>
    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        IPageViewModel NewCatletVM()
        {
            var vm = _viewModelFactory.CreateViewModel<NewCatletViewModel>();
            // State that is a CatletSpecification makes the form edit that specification; any
            // other state is ignored.
            if (state is CatletSpecification spec)
                vm.EditSpecification = spec;
            // One-shot flag: it is reset after being read, so the next new-catlet navigation falls
            // back to the normal flow unless new_catlet_no_spec sets it again.
            if (_specNavigationState.DeployWithoutSpecification)
            {
                vm.DeployDirectly = true;
                _specNavigationState.DeployWithoutSpecification = false;
            }
            return vm;
        }

        IPageViewModel EditCatletVM()
        {
            var vm = _viewModelFactory.CreateViewModel<EditCatletViewModel>();
            // The 'as' cast yields null when state is not a Catlet, for example when edit_catlet
            // was given an id with no match.
            vm.Catlet = state as Catlet;
            return vm;
        }

        return page switch
        {
            "new-catlet" => NewCatletVM(),
            "edit-catlet" => EditCatletVM(),
            "specs" => _viewModelFactory.CreateViewModel<SpecificationsViewModel>(),
            _ => base.CreateChildView(page, state)
        };
    }

    /// <summary>
    /// Arrays are copied with ToArray so the returned record is a snapshot of the live collections.
    /// </summary>
    public override object GetViewData()
    {
        return new ViewData(CurrentClient,
            _catletReaderService.ClientAuthFailed,
            Clients.ToArray(),
            ResourceCollection.ToArray(),
            IsLoadingResources,
            _defaultProjectId,
            PendingOperations.ToArray(),
            NavigationTarget, 
            _specsSupported, 
            _specsSupported,
            _specsSupported,
            CatletSpecificationMap());
    }

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            // Both commands open the form through the specs page path when specifications are
            // supported, and go directly to the plain new-catlet form otherwise.
            case "new_catlet":
            case "new_specification":
                if (_specsSupported)
                    Messenger.Send(new GotoPathMessage(["catlets", "specs", "new-catlet"], null));
                else
                    NavigateToChildView("new-catlet", null);
                break;
            case "new_catlet_no_spec":
                // The flag is set before navigating so that CreateChildView reads it while
                // building NewCatletViewModel.
                _specNavigationState.DeployWithoutSpecification = true;
                NavigateToChildView("new-catlet", null);
                break;
            case "open_specifications":
                NavigateToChildView("specs", null);
                break;
            case "edit_specification":
            {
                // Exact id match; an unknown or empty id leaves the command with no effect.
                var spec = _specifications.FirstOrDefault(s => s.Id == data);
                if (spec != null)
                {
                    // The specification is stored in the shared navigation state and also passed
                    // with the path message.
                    _specNavigationState.EditingSpecification = spec;
                    Messenger.Send(new GotoPathMessage(["catlets", "specs", "spec", "new-catlet"], spec));
                }
                break;
            }
            case "navigate_back":
                NavigateBack();
                break;
            case "edit_catlet":
                // The null-conditional makes an unknown id navigate with null state.
                NavigateToChildView("edit-catlet", ResourceCollection.FirstOrDefault(x => x.Id == data)?.Value);
                break;
            case "show_operation_details":
                ShowOperationDetails(data);
                break;
            case "show_provisioning_log":
                ShowProvisioningLog(data);
                break;
            case "cancel_operation":
                CancelOperation(data);
                break;
            case "delete_catlet":
                RequestDeleteConfirmation(data);
                break;
            case "start_catlet":
                StartCatlet(data);
                break;
            case "shutdown_catlet":
                RequestStopConfirmation(data, CatletStopMode.Shutdown);
                break;
            case "poweroff_catlet":
                RequestStopConfirmation(data, CatletStopMode.Hard);
                break;
            // All three connect commands share one lookup, and an unknown id is ignored silently.
            case "connect_with_hyperv":
            case "connect_with_rdp":
            case "connect_default":
            {
                var catlet = ResourceCollection.FirstOrDefault(x => x.Id == data);
                if (catlet == null)
                    break;

                if (command == "connect_default")
                    ConnectWithDefault(catlet);
                else if (command == "connect_with_hyperv")
                    ConnectToCatletHyperV(catlet);
                else
                    ConnectToCatletRdp(catlet);
                break;
            }
            default:
                // Commands not recognised here fall through to the base page handler.
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Empty or unknown ids return without a dialog. Any mode other than Shutdown gets the
    /// power-off wording, and IsHardStop is true only for Hard. For example, poweroff_catlet shows
    /// "Power Off Catlet", and Receive maps IsHardStop back to CatletStopMode.Hard.
    /// </summary>
    private void RequestStopConfirmation(string catletId, CatletStopMode mode)
    {
        if (string.IsNullOrEmpty(catletId))
            return;

        var catletItem = ResourceCollection.FirstOrDefault(c => c.Id == catletId);
        if (catletItem == null)
            return;

        var action = mode == CatletStopMode.Shutdown ? "shutdown" : "power off";
        var message = $"Are you sure you want to {action} catlet '{catletItem.Value.Name}'?";

        ShowConfirmationDialog(
            title: mode == CatletStopMode.Shutdown ? "Shutdown Catlet" : "Power Off Catlet",
            content: message,
            confirmResponse: new StopCatletConfirmedMessage
            {
                CatletId = catletId,
                IsHardStop = mode == CatletStopMode.Hard
            },
            primaryButtonText: mode == CatletStopMode.Shutdown ? "Shutdown" : "Power Off",
            closeButtonText: "Cancel");
    }

    /// <summary>
    /// Shows a templated dialog whose content object takes part in validation, and the dialog
    /// carries a DeleteCatletConfirmedMessage for the Receive overload below.
    /// </summary>
    private void RequestDeleteConfirmation(string catletId)
    {
        if (string.IsNullOrEmpty(catletId))
            return;

        var catletItem = ResourceCollection.FirstOrDefault(c => c.Id == catletId);
        if (catletItem == null)
            return;

        var content = new DeleteCatletContent
        {
            CatletName = catletItem.Value.Name,
            CatletId = catletItem.Value.Id
        };

        ShowConfirmationDialog(
            title: "Delete Catlet",
            content: content,
            confirmResponse: new DeleteCatletConfirmedMessage
            {
                CatletId = catletId
            },
            primaryButtonText: "Delete",
            closeButtonText: "Cancel",
            contentTemplateKey: "DeleteCatletTemplate",
            canConfirm: obj =>
            {
                // Refuses to confirm when the content is not the expected type.
                if (obj is not DeleteCatletContent content)
                    return false;

                if (content.IsValid)
                    return true;

                // Invalid content is marked as an error so the view can show why confirming was
                // refused, and the dialog stays open.
                content.ValidateAndMarkError();
                return false;
            });
    }

    /// <summary>
    /// Async void, so exceptions cannot reach the caller; they are caught and routed to OnError.
    /// The log entry records that the operation was requested, not that it finished.
    /// </summary>
    private async void DeleteCatlet(string catletId)
    {
        if (string.IsNullOrEmpty(catletId))
            return;

        try
        {
            await _catletOperationService.DeleteCatlet(catletId);
            Logger.LogInformation("Catlet deletion operation started for catlet {CatletId}", catletId);
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    /// <summary>
    /// Same pattern as DeleteCatlet: empty ids are ignored and exceptions go to OnError.
    /// </summary>
    private async void StartCatlet(string catletId)
    {
        if (string.IsNullOrEmpty(catletId))
            return;

        try
        {
            await _catletOperationService.StartCatlet(catletId);
            Logger.LogInformation("Catlet start operation started for catlet {CatletId}", catletId);
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    /// <summary>
    /// Called only from the stop confirmation handler, with the mode already mapped back from
    /// IsHardStop.
    /// </summary>
    private async void StopCatlet(string catletId, CatletStopMode mode)
    {
        if (string.IsNullOrEmpty(catletId))
            return;

        try
        {
            await _catletOperationService.StopCatlet(catletId, mode);
            Logger.LogInformation("Catlet stop operation started for catlet {CatletId} with mode {Mode}", catletId, mode);
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    /// <summary>
    /// Without a clients factory no dialog is shown at all. Otherwise the dialog opens at once, and
    /// the same content instance is then filled in after the request completes.
    /// </summary>
    private async void ShowOperationDetails(string operationId)
    {
        if (string.IsNullOrEmpty(operationId))
            return;

        var clientsFactory = GetClientsFactory();
        if (clientsFactory == null)
            return;

        var content = new Pelsara.App.ViewModels.Operations.OperationDetailsContent();

        // Show the dialog immediately in loading state
        Messenger.Send(new ShowConfirmationDialogMessage
        {
            Title = "Operation Details",
            Content = content,
            ResponseMessage = new OperationDetailsClosedResponse(),
            CloseButtonText = "Close",
            PrimaryButtonText = "",
            ContentTemplateKey = "OperationDetailsTemplate"
        });

        try
        {
            var operationsClient = clientsFactory.CreateOperationsClient();
            // A single request asks for tasks, resources and logs to be expanded.
            var response = await operationsClient.GetAsync(operationId, expand: "tasks,resources,logs");

            content.Operation = response.Value;
            content.IsLoading = false;
        }
        catch (Exception ex)
        {
            // Errors are shown inside the already open dialog, and IsLoading is cleared on both
            // the success and failure paths so the loading state always ends.
            Logger.LogError(ex, "Failed to load operation details for {OperationId}", operationId);
            content.ErrorMessage = $"Failed to load operation details: {ex.Message}";
            content.IsLoading = false;
        }
    }

    /// <summary>
    /// Gated by _specsSupported like cancellation. The dialog opens before any request, and the log
    /// is read only when the catlet is not reported as stopped.
    /// </summary>
    private async void ShowProvisioningLog(string catletId)
    {
        if (string.IsNullOrEmpty(catletId) || !_specsSupported)
            return;

        var clientsFactory = GetClientsFactory();
        if (clientsFactory == null)
            return;

        var catletItem = ResourceCollection.FirstOrDefault(c => c.Id == catletId);
        // True unless Status equals "Stopped" ignoring case. An unknown id gives a null status,
        // which counts as running, so "stopped" gives false while a missing catlet gives true.
        var catletIsRunning = !string.Equals(catletItem?.Status, "Stopped", StringComparison.OrdinalIgnoreCase);

        var content = new Pelsara.App.ViewModels.Operations.ProvisioningLogContent
        {
            CatletName = catletItem?.Value.Name ?? "",
            CatletIsRunning = catletIsRunning,
            IsLoading = catletIsRunning
        };

        Messenger.Send(new ShowConfirmationDialogMessage
        {
            Title = catletItem != null ? $"Provisioning Log - {catletItem.Value.Name}" : "Provisioning Log",
            Content = content,
            ResponseMessage = new OperationDetailsClosedResponse(),
            CloseButtonText = "Close",
            PrimaryButtonText = "",
            ContentTemplateKey = "ProvisioningLogTemplate"
        });

        // For a stopped catlet the dialog shows without loading and no request is made.
        if (!catletIsRunning) return;

        // Guest services info is fetched fire-and-forget, in parallel with the log read; the two
        // write different properties of the same content object.
        _ = LoadGuestServicesInfoAsync(clientsFactory, catletId, content);

        try
        {
            var catletsClient = clientsFactory.CreateCatletsClient();
            var operationsClient = clientsFactory.CreateOperationsClient();
            var readLogOpResponse = await catletsClient.GetProvisioningLogAsync(catletId, CancellationToken);

            // Captured by the completion callback so its status message can explain a null result.
            Operation? failedOperation = null;
            var provisioningLog = await readLogOpResponse.WaitForCompletionAsync<ProvisioningLogOperationResult>(
                operationsClient, CancellationToken, op => failedOperation = op);

            if (provisioningLog is not null)
            {
                content.RenderedLog = provisioningLog.RenderedLog ?? "";
                content.HasLog = !string.IsNullOrWhiteSpace(content.RenderedLog);
            }
            else
            {
                // Uses the failed operation's status message when there is one, and a generic
                // message otherwise.
                content.ErrorMessage = !string.IsNullOrEmpty(failedOperation?.StatusMessage)
                    ? failedOperation.StatusMessage
                    : "The provisioning log could not be read.";
            }

            content.IsLoading = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to read provisioning log for catlet {CatletId}", catletId);
            content.ErrorMessage = $"Failed to read the provisioning log: {ex.Message}";
            content.IsLoading = false;
        }
    }

    /// <summary>
    /// Requires specification support and current credentials, otherwise it does nothing. Failures
    /// are only logged and are not shown to the user.
    /// </summary>
    private async void CancelOperation(string operationId)
    {
        if (string.IsNullOrEmpty(operationId) || !_specsSupported)
            return;

        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials == null)
            return;

        try
        {
            await OperationMonitorService.CancelOperation(operationId, ConnectionScope.Key(credentials));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to cancel operation {OperationId}", operationId);
        }
    }

    /// <summary>
    /// Errors are logged at debug level only, and a null result leaves the guest services fields
    /// unset, so the provisioning log display is unaffected either way.
    /// </summary>
    private async Task LoadGuestServicesInfoAsync(ComputeClientsFactory clientsFactory, string catletId,
        Pelsara.App.ViewModels.Operations.ProvisioningLogContent content)
    {
        try
        {
            var catletsClient = clientsFactory.CreateCatletsClient();
            var operationsClient = clientsFactory.CreateOperationsClient();
            var readGsOpResponse = await catletsClient.GetGuestServicesAsync(catletId, CancellationToken);
            var readGsResponse = await readGsOpResponse.WaitForCompletionAsync<GuestServicesStatusOperationResult>(
                operationsClient, CancellationToken, null);
            if (readGsResponse is null)
                return;

            content.GuestServicesVersion = readGsResponse.GuestServicesVersion;
            content.GuestServicesStatus = readGsResponse.GuestServicesStatus;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to read guest-services status for catlet {CatletId}", catletId);
        }
    }

    /// <summary>
    /// Uses RDP only when the current client's configuration is named "default"; a null client or
    /// any other configuration opens the VMConnect console.
    /// </summary>
    private void ConnectWithDefault(ObservableCatlet catlet)
    {
        if (CurrentClient?.Configuration == "default")
        {
            ConnectToCatletRdp(catlet);
            return;
        }

        ConnectToCatletHyperV(catlet);
    }

    private void ConnectToCatletHyperV(ObservableCatlet catlet)
    {
        try
        {
            // Connects to the local host by catlet name, adding the VM id with -G when one is
            // present.
            var arguments = new List<string> { "localhost", catlet.Value.Name };

            if (!string.IsNullOrWhiteSpace(catlet.Value.VmId))
            {
                arguments.Add("-G");
                arguments.Add(catlet.Value.VmId);
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo("VMConnect", arguments)
            {
                UseShellExecute = true
            };

            if (!_userInfo.IsHyperVAdmin)
            {
                // Requests elevation when the user is not marked as a Hyper-V admin; the runas
                // verb needs UseShellExecute, which is set above.
                startInfo.Verb = "runas";
            }

            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception e)
        {
            // Start failures, including a declined elevation prompt, are reported as an
            // ApplicationError message.
            Messenger.Send(new ApplicationError(e));
        }
    }

    private void ConnectToCatletRdp(ObservableCatlet catlet)
    {
        try
        {
            // Does nothing without an IPv4 access address; /prompt makes mstsc ask for
            // credentials.
            if (catlet.AccessIpV4 != null)
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo("mstsc",
                    ["/v", catlet.AccessIpV4, "/prompt"])
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
        }
        catch (Exception e)
        {
            Messenger.Send(new ApplicationError(e));
        }
    }

    /// <summary>
    /// Serialized for the view with the JSON names given; the three api_supports flags all come
    /// from _specsSupported.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("current_client")] ClientWithConfiguration? CurrentClient,
        [property: JsonPropertyName("no_auth")] bool? NoAuthorization,
        [property: JsonPropertyName("clients")] ClientWithConfiguration[] Clients,
        [property: JsonPropertyName("catlets")] ObservableCatlet[] Catlets,
        [property: JsonPropertyName("is_loading_catlets")] bool LoadingCatlets,
        [property: JsonPropertyName("default_project_id")] string? DefaultProjectId,
        [property: JsonPropertyName("pending_operations")] ComputeOperation[] PendingOperations,
        [property: JsonPropertyName("navigation_target")] string? NavigationTarget,
        [property: JsonPropertyName("api_supports_specs")] bool ApiSupportsSpecs,
        [property: JsonPropertyName("api_supports_provisioning")] bool ApiSupportsProvisioning,
        [property: JsonPropertyName("api_supports_cancellation")] bool ApiSupportsCancellation,
        [property: JsonPropertyName("catlet_specifications")] IReadOnlyDictionary<string, string> CatletSpecifications);

    public override string PageName => "catlets";

    public void Receive(CatletsChanged message)
    {
        // While loading, only the flag changes; the collection is replaced from the reader service
        // once loading has finished.
        IsLoadingResources = message.Loading;
        if (!message.Loading)
        {
            ResourceCollection.ReplaceWith(_catletReaderService.Catlets);
        }
    }

    public void Receive(StopCatletConfirmedMessage message)
    {
        // Unconfirmed responses are ignored, and IsHardStop maps back to Hard or Shutdown.
        if (message.Confirmed)
        {
            var mode = message.IsHardStop ? CatletStopMode.Hard : CatletStopMode.Shutdown;
            StopCatlet(message.CatletId, mode);
        }
    }

    public void Receive(DeleteCatletConfirmedMessage message)
    {
        // Deletion runs only on a confirmed response.
        if (message.Confirmed)
        {
            DeleteCatlet(message.CatletId);
        }
    }

    /// <summary>
    /// Response type for the information-only dialogs; it exists to satisfy IConfirmationResponse.
    /// </summary>
    private record OperationDetailsClosedResponse : IConfirmationResponse
    {
        public bool Confirmed { get; set; }
    }
}
