/*
 * Represents one monitored operation as an item that can be cancelled and whose details can be
 * shown in a dialog. Each change of Operation starts a background check that enables cancelling
 * only if no cancel was requested and the API version service reports compatibility. ShowDetails
 * opens the dialog first, then fills it using a client built from the operation's stored
 * credentials. Equality, hashing and Update all key on the operation id, so a refreshed list can
 * match existing items and update them in place.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Operations;

public partial class OperationViewModel : ViewModelBase, IEquatable<OperationViewModel>, IUpdateable<OperationViewModel>
{
    private readonly IPelsaraConfigurationReaderService _configurationReader;
    private readonly IEnvironment _environment;
    private readonly IComputeApiVersionService _apiVersionService;
    private readonly IOperationMonitorService _operationMonitorService;
    private readonly ILogger<OperationViewModel> _logger;
    
    [ObservableProperty] private ObservableOperation? _operation;

    [ObservableProperty] private bool _cancelSupported;
    /// <summary>
    /// Nothing in this class clears it once set, so cancel stays unavailable even if Operation is
    /// later replaced.
    /// </summary>
    private bool _cancelRequested;

    public OperationViewModel(
        IMessenger messenger,
        IPelsaraConfigurationReaderService configurationReader,
        IEnvironment environment,
        IComputeApiVersionService apiVersionService,
        IOperationMonitorService operationMonitorService,
        ILogger<OperationViewModel> logger) : base(messenger)
    {
        _configurationReader = configurationReader;
        _environment = environment;
        _apiVersionService = apiVersionService;
        _operationMonitorService = operationMonitorService;
        _logger = logger;
    }

    private async Task UpdateCancelSupportedAsync()
    {
        try
        {
            // The && short-circuits, so after a cancel request the version service is not queried
            // at all. Any exception from the check disables cancelling.
            CancelSupported = !_cancelRequested && await _apiVersionService.IsCompatibleAsync(1, 2);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to determine cancel support");
            CancelSupported = false;
        }
    }

    [RelayCommand]
    private async Task Cancel()
    {
        if (Operation?.Id == null || _cancelRequested)
            return;

        // Both flags are set before the await, so a second invocation during the request returns
        // early instead of sending another cancel.
        _cancelRequested = true;
        CancelSupported = false;

        try
        {
            await _operationMonitorService.CancelOperation(Operation.Id, Operation.CredentialsId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cancel operation {OperationId}", Operation.Id);
        }
    }

    private record OperationDetailsClosedMessage : IConfirmationResponse
    {
        public bool Confirmed { get; set; }
    }
    
    [RelayCommand]
    private async Task ShowDetails()
    {
        if (Operation?.Id == null)
            return;

        // The same content object is given to the dialog and filled in below, so the dialog is
        // sent before the operation has been loaded.
        var content = new OperationDetailsContent();

        var message = new ShowConfirmationDialogMessage
        {
            Title = "Operation Details",
            Content = content,
            ResponseMessage = new OperationDetailsClosedMessage(),
            CloseButtonText = "Close",
            PrimaryButtonText = "",
            ContentTemplateKey = "OperationDetailsTemplate"
        };

        Messenger.Send(message);

        try
        {
            var client = CreateOperationsClient(Operation.CredentialsId);
            // If no credentials are stored for the connection key, there is no client, and the
            // content shows an error instead of making a request.
            if (client == null)
            {
                content.ErrorMessage = "Could not load credentials";
                content.IsLoading = false;
                return;
            }

            var response = await client.GetAsync(Operation.Id, expand: "tasks,resources,logs");
            content.Operation = response.Value;
            content.IsLoading = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load operation details for operation {OperationId}", Operation.Id);
            content.ErrorMessage = "Failed to load operation details: " + ex.Message;
            content.IsLoading = false;
        }
    }

    private OperationsClient? CreateOperationsClient(string credentialsId)
    {
        var credentials = _configurationReader.GetCredentialsByConnectionKey(credentialsId);
        if (credentials == null)
            return null;

        var clientOptions = new PelsaraComputeClientOptions(credentials);
        // Requests are logged including their content, and the api-supported-versions header is
        // added to the logged header names.
        clientOptions.Diagnostics.IsDistributedTracingEnabled = true;
        clientOptions.Diagnostics.IsLoggingEnabled = true;
        clientOptions.Diagnostics.IsLoggingContentEnabled = true;
        clientOptions.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        var baseAddress = endpointLookup.GetEndpoint("compute", credentials.Configuration);

        var clientsFactory = new ComputeClientsFactory(clientOptions, baseAddress);
        // The cast gives the null argument a string type so the compiler can pick the overload.
        return clientsFactory.CreateOperationsClient((string?)null);
    }

    partial void OnOperationChanged(ObservableOperation? value)
    {
        // Fire and forget: UpdateCancelSupportedAsync catches its own exceptions and sets
        // CancelSupported when the check completes.
        _ = UpdateCancelSupportedAsync();
    }

    public bool Equals(OperationViewModel? other)
    {
        if (ReferenceEquals(null, other))
            return false;
        if (ReferenceEquals(this, other))
            return true;

        // Two view models without an operation compare equal, since both ids are then null.
        return Operation?.Id == other.Operation?.Id;
    }

    public void Update(OperationViewModel other)
    {
        if (other.Operation == null)
        {
            Operation = null;
            return;
        }
        // Copies the other's data into the existing operation object rather than replacing it.
        // When this view has no operation yet, nothing is copied.
        Operation?.Update(other.Operation);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so instances of different derived types never
        // compare equal.
        return obj.GetType() == this.GetType() && Equals((OperationViewModel)obj);
    }
    
    public override int GetHashCode()
    {
        // All views without an operation share the hash of the fallback string, which matches
        // Equals treating them as equal.
        return Operation?.Id.GetHashCode() ?? "0".GetHashCode();
    }
}
