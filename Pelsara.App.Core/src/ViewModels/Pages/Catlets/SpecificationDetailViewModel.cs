/*
 * Backs the detail page for one catlet specification. LoadAsync refreshes the specification, its
 * versions and the latest version's per-architecture artifacts, and GetViewData packs these, the
 * deploy state and the resolved deployment rows into JSON-named view data. View commands arrive in
 * HandleCommand, and deploy, restore-version and delete each open a confirmation dialog. The
 * dialog content is kept in fields until the matching confirmed message reaches a Receive method,
 * which then calls the operation service. A deploy is followed by its operation id, held both in a
 * field and in the deploy tracker, so a rebuilt instance can find it again among pending
 * operations. State changes are announced by sending PageStateChanged.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels;
using Pelsara.App.ViewModels.ViewData;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using ClientEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.ViewModels.Pages.Catlets;

/// <summary>
/// The three confirmed messages handled here are the response messages that DeploySpecification,
/// RollbackVersion and DeleteSpecification pass to ShowConfirmationDialog; the other three report
/// operation and catlet list changes.
/// </summary>
public class SpecificationDetailViewModel : PelsaraDetailViewModelBase,
    IRecipient<SpecDeployConfirmedMessage>,
    IRecipient<PendingOperationsChanged>,
    IRecipient<OperationCompleted>,
    IRecipient<CatletsChanged>,
    IRecipient<DeleteSpecificationsConfirmedMessage>,
    IRecipient<RollbackSpecificationVersionConfirmedMessage>
{
    private readonly ICatletSpecificationReaderService catletSpecificationReaderService;
    private readonly ICatletSpecificationOperationService catletSpecificationOperationService;
    private readonly ICatletReaderService catletReaderService;
    private readonly IConfigOptionsService configOptionsService;
    private readonly IOperationMonitorService operationMonitorService;
    private readonly ISpecificationDeployTracker deployTracker;
    private readonly IViewModelFactory vmFactory;

    // Captured when a comment dialog opens for a version rollback.
    private SpecificationCommentContent? _rollbackContent;
    /// <summary>
    /// Set by RollbackVersion, then read and cleared by the rollback confirmation receiver together
    /// with _rollbackContent.
    /// </summary>
    private string? _rollbackVersionId;
    /// <summary>
    /// Stays empty until a LoadAsync lists versions, and OnActivated treats an empty array as "not
    /// loaded yet".
    /// </summary>
    private CatletSpecificationVersionInfo[] _versions = [];
    /// <summary>
    /// Holds the distinct non-empty architectures of _artifacts; the first one is used when a
    /// deploy command names no architecture.
    /// </summary>
    private string[] _architectures = [];
    // Flat version artifacts, for the per-architecture deploy-variable prompt.
    private SpecVariantInfo[] _artifacts = [];
    /// <summary>
    /// Prevents OnActivated from starting a second LoadAsync while one is running, and is also sent
    /// to the view as the loading flag.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when the edit child view is created, so the next activation reloads even though versions
    /// are already present.
    /// </summary>
    private bool _reloadOnReactivate;

    /// <summary>
    /// Holds the id of the deploy this instance started or reattached to. OperationCompleted
    /// updates the deploy status only for this id, and it is null until DeployAsync returns.
    /// </summary>
    private string? _deployOperationId;
    /// <summary>
    /// Holds one of "", "started", "succeeded", "cancelled" or "failed"; the empty string means no
    /// deploy has been shown yet.
    /// </summary>
    private string _deployStatus = "";
    private string? _deployMessage;
    private string? _deployEnvironment;
    /// <summary>
    /// Carries the dialog content from DeploySpecification to the SpecDeployConfirmedMessage
    /// receiver, which clears it.
    /// </summary>
    private SpecDeployContent? _deployContent;
    /// <summary>
    /// An empty array triggers a fetch on activation, so a failed or empty fetch is retried on the
    /// next activation.
    /// </summary>
    private string[] _environmentOptions = [];

    public SpecificationDetailViewModel(
        IMessenger messenger,
        ILogger log,
        ClientEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        ICatletSpecificationReaderService catletSpecificationReaderService,
        ICatletSpecificationOperationService catletSpecificationOperationService,
        ICatletReaderService catletReaderService,
        IConfigOptionsService configOptionsService,
        IOperationMonitorService operationMonitorService,
        ISpecificationDeployTracker deployTracker,
        IViewModelFactory vmFactory)
        : base(messenger, log, environment, configurationReader)
    {
        this.catletSpecificationReaderService = catletSpecificationReaderService;
        this.catletSpecificationOperationService = catletSpecificationOperationService;
        this.catletReaderService = catletReaderService;
        this.configOptionsService = configOptionsService;
        this.operationMonitorService = operationMonitorService;
        this.deployTracker = deployTracker;
        this.vmFactory = vmFactory;
    }

    /// <summary>The specification being shown, set by the parent list.</summary>
    public CatletSpecification? Specification { get; set; }

    protected override string SectionPath => "catlets";
    public override string PageName => "spec";
    public override string HeaderTitle => Specification?.Name ?? "Specification";

    /// <summary>
    /// Reattaching runs before loading so the deploy state is ready for the first view refresh.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        ReattachPendingDeploy();
        // A load starts when nothing is loaded yet or after an edit, but never while a load is in
        // flight. The reload flag is cleared only when a load actually starts, so an activation
        // during a running load keeps the flag for the next activation.
        if (_versions.Length == 0 || _reloadOnReactivate)
        {
            if (!_loading)
            {
                _reloadOnReactivate = false;
                // The task is discarded, which is acceptable because LoadAsync catches and logs
                // its own exceptions.
                _ = LoadAsync();
            }
        }
        if (_environmentOptions.Length == 0)
            _ = LoadEnvironmentOptionsAsync();
    }

    /// <summary>
    /// A missing clients factory or null options leave the options empty without logging;
    /// exceptions are logged at debug level only.
    /// </summary>
    private async Task LoadEnvironmentOptionsAsync()
    {
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory is null)
                return;

            var options = await configOptionsService.GetConfigOptionsAsync(clientsFactory, CancellationToken);
            if (options is null)
                return;

            // Only the names are kept; DeploySpecification merges them into the dialog's list of
            // known environments.
            _environmentOptions = [.. options.Environments.Select(e => e.Name)];
        }
        catch (Exception exception)
        {
            Logger.LogDebug(exception, "could not get environment options");
        }
    }

    /// <summary>
    /// Re-attach to a deploy that may still be running, so returning to this
    /// page shows it instead of looking idle.
    /// </summary>
    private void ReattachPendingDeploy()
    {
        // Returning early when an id is already held keeps an id set by ExecuteDeploy from being
        // replaced.
        if (_deployOperationId is not null || Specification is null)
            return;

        // The tracker may return null here, in which case FindPendingDeploy falls back to matching
        // by specification.
        var operation = FindPendingDeploy(deployTracker.GetOperationId(Specification.Id));
        if (operation is null)
            return;

        _deployOperationId = operation.Id;
        // The status is "started" whatever the operation's real progress; the final status arrives
        // through OperationCompleted.
        _deployStatus = "started";
    }

    /// <summary>
    /// Searches only the pending operations of the current credentials' connection scope. Once an
    /// operation leaves that list, this returns null even for a known id, and it also returns null
    /// when there are no credentials.
    /// </summary>
    private ComputeOperation? FindPendingDeploy(string? operationId)
    {
        if (Specification is null)
            return null;

        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials is null)
            return null;

        var pending = operationMonitorService.GetPendingOperations(ConnectionScope.Key(credentials));

        // Match by the tracked id first, then fall back to any deploy operation
        // for this specification (e.g. when reattaching after a restart).
        return (operationId is not null
                   ? pending.FirstOrDefault(o => o.Id == operationId)
                   : null)
               ?? pending.FirstOrDefault(o =>
                   o.SpecificationId == Specification.Id
                   && o.Tasks.Any(t => t.Name == "DeployCatletSpecificationCommand"));
    }

    /// <summary>Load the specification detail data.</summary>
    private async Task LoadAsync()
    {
        if (Specification is null)
            return;

        // The loading flag is raised and announced before the first await, and the finally block
        // clears it even when a request fails.
        _loading = true;
        Messenger.Send(new PageStateChanged());

        try
        {
            // Refresh the specification itself.
            var freshSpec = await catletSpecificationReaderService
                .GetSpecificationAsync(Specification.Id, CancellationToken);
            // If the refresh returns null, the old object is kept, so the version listing below
            // still uses the same id.
            if (freshSpec is not null)
                Specification = freshSpec;

            var versions = await catletSpecificationReaderService
                .ListVersionsAsync(Specification.Id, CancellationToken);

            // The array is replaced only after listing succeeds, so a failure leaves the previous
            // versions on screen.
            _versions = versions.ToArray();
            Messenger.Send(new PageStateChanged());

            // This runs after the specification refresh so that it reads the refreshed Latest.
            await LoadDeployMetadataAsync();
        }
        catch (Exception exception)
        {
            // Best-effort.
            Logger.LogDebug(exception, "Load specification detail failed for {SpecificationId}", Specification.Id);
        }
        finally
        {
            _loading = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    /// <summary>
    /// Best-effort load of the latest version's per-architecture artifact metadata.
    /// </summary>
    private async Task LoadDeployMetadataAsync()
    {
        // The specification is captured once so the same one is used before and after the await.
        var spec = Specification;
        if (spec?.Latest is null)
            return;

        try
        {
            var version = await catletSpecificationReaderService
                .GetVersionAsync(spec.Id, spec.Latest.Id, CancellationToken);
            if (version is null)
                return;

            // If the version comes back null, both fields keep their previous values.
            _artifacts = SpecMapping.MapVariants(version);
            // For example, artifacts with architectures "amd64", "", "amd64" and "arm64" give
            // ["amd64", "arm64"].
            _architectures = _artifacts.Select(v => v.Architecture)
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct().ToArray();
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception exception)
        {
            Logger.LogDebug(exception, "Load deploy metadata failed for {SpecificationId}", spec.Id);
        }
    }

    /// <summary>
    /// "version" expects the SpecVersionRef from ViewVersion and "new-catlet" expects the
    /// specification from the edit command; any other page goes to the base class.
    /// </summary>
    protected override IPageViewModel? CreateChildView(string page, object? state)
    {
        return page switch
        {
            "version" => CreateVersionVM(),
            "new-catlet" => CreateEditVM(),
            _ => base.CreateChildView(page, state),
        };

        IPageViewModel CreateVersionVM()
        {
            var vm = vmFactory.CreateViewModel<SpecificationVersionViewModel>();
            // If the state is not a SpecVersionRef, VersionRef becomes null.
            vm.VersionRef = state as SpecVersionRef;
            vm.SpecificationName = Specification?.Name ?? "";
            return vm;
        }

        IPageViewModel CreateEditVM()
        {
            // Saving edits changes this spec; reload when navigating back.
            _reloadOnReactivate = true;
            var vm = vmFactory.CreateViewModel<NewCatletViewModel>();
            vm.EditSpecification = state as CatletSpecification;
            return vm;
        }
    }

    /// <summary>Process commands sent from the view.</summary>
    public override void HandleCommand(string command, string? data)
    {
        // The meaning of data depends on the command: an architecture, a version id or an
        // operation id, or a value passed on unchanged with navigate_catlets.
        switch (command)
        {
            case "deploy_specification":
                DeploySpecification(data);
                break;
            case "view_version":
                ViewVersion(data);
                break;
            case "rollback_version":
                RollbackVersion(data);
                break;
            case "edit_specification":
                // Without a loaded specification, the edit command does nothing.
                if (Specification is not null)
                    NavigateToChildView("new-catlet", Specification);
                break;
            case "delete_specification":
                DeleteSpecification();
                break;
            case "navigate_catlets":
                Messenger.Send(new GotoPathMessage(["catlets"], data));
                break;
            case "show_operation_details":
                ShowOperationDetails(data);
                break;
            case "cancel_operation":
                CancelOperation(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// The last argument marks whether the chosen version is the latest. It is false whenever
    /// Latest is null, because versionId is known to be non-empty.
    /// </summary>
    private void ViewVersion(string? versionId)
    {
        if (string.IsNullOrEmpty(versionId) || Specification is null)
            return;

        NavigateToChildView("version",
            new SpecVersionRef(Specification.Id, versionId, versionId == Specification.Latest?.Id));
    }

    private void DeploySpecification(string? data)
    {
        var spec = Specification;
        if (spec is null)
            return;

        // <data> is the chosen architecture (split button); empty = the default.
        var architecture = string.IsNullOrWhiteSpace(data) ? _architectures.FirstOrDefault() : data;

        // Existing target environments become suggestions on the target field.
        var deployedEnvironments = spec.Deployments.Select(d => d.Environment)
            .Where(e => !string.IsNullOrEmpty(e))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Variables declared in the artifact of the chosen architecture.
        var selectedVariant = _artifacts.FirstOrDefault(v => v.Architecture == architecture) ?? _artifacts.FirstOrDefault();
        // Falls back to the first artifact when none matches the architecture, and to no variables
        // when there are no artifacts.
        var variables = selectedVariant?.Variables ?? [];
        var hasVariables = variables.Length > 0;

        // While the deploy metadata has not loaded, _artifacts is empty, so hasVariables is false
        // and the deploy can start with no dialog.
        if (deployedEnvironments.Length == 0 && !hasVariables)
        {
            // Nothing to ask for — deploy straight to the default environment.
            ExecuteDeploy(spec, architecture, "default", new Dictionary<string, string>());
            return;
        }

        // Case-insensitive Distinct keeps the first spelling, and the sort key turns "default"
        // into the empty string so it comes first. For example, deployed ["Prod"] plus options
        // ["prod", "test"] becomes default, Prod, test. A boolean variable starts with an empty
        // Value, and BoolValue is true only for the exact text "true".
        _deployContent = new SpecDeployContent
        {
            SpecificationName = spec.Name,
            Architecture = architecture ?? "",
            DeployedEnvironments = deployedEnvironments,
            KnownEnvironments = deployedEnvironments
                .Concat(_environmentOptions)
                .Append("default")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(e => e.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : e,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            Variables = new ObservableCollection<DeployVariableInput>(
                variables.Select(v => new DeployVariableInput
                {
                    Name = v.Name,
                    Type = v.Type,
                    Secret = v.Secret,
                    Required = v.Required,
                    Value = v.Type == "boolean" ? "" : (v.Value ?? ""),
                    BoolValue = v.Value == "true"
                })),
        };

        // For example, the architecture "arm64" gives the title "Deploy (arm64)", and no
        // architecture gives just "Deploy".
        var archText = string.IsNullOrWhiteSpace(architecture) ? "" : $" ({architecture})";
        // The response carries the specification id so the receiver can ignore a confirmation
        // meant for another specification. The validator returns true only for valid content;
        // otherwise it calls ValidateAndMarkError and returns false.
        ShowConfirmationDialog(
            "Deploy" + archText,
            _deployContent,
            new SpecDeployConfirmedMessage { SpecificationId = spec.Id },
            "Deploy",
            "Cancel",
            "DeploySpecificationTemplate",
            obj =>
            {
                if (obj is not SpecDeployContent c)
                    return false;
                if (c.IsValid)
                    return true;
                c.ValidateAndMarkError();
                return false;
            });
    }

    /// <summary>
    /// This is async void, so nothing awaits it. Failures to start the deploy are caught here and
    /// shown through the deploy status and message.
    /// </summary>
    private async void ExecuteDeploy(CatletSpecification spec, string? architecture, string environment,
        IReadOnlyDictionary<string, string> variables)
    {
        // Without a latest version no request is sent, and the failure is shown at once.
        if (spec.Latest is null)
        {
            _deployStatus = "failed";
            _deployMessage = "This specification has no version to deploy yet.";
            Messenger.Send(new PageStateChanged());
            return;
        }

        // Clearing the old id means a late completion of an earlier deploy no longer changes the
        // status shown.
        _deployOperationId = null;
        _deployStatus = "started";
        _deployMessage = null;
        _deployEnvironment = environment;
        Messenger.Send(new PageStateChanged());

        try
        {
            // A blank architecture is sent as null. The fifth argument is true when the
            // specification already has a deployment in this environment, compared
            // case-insensitively.
            var operation = await catletSpecificationOperationService.DeployAsync(
                spec.Id, spec.Latest.Id,
                string.IsNullOrWhiteSpace(architecture) ? null : architecture,
                environment,
                spec.Deployments.Any(d => string.Equals(d.Environment, environment, StringComparison.OrdinalIgnoreCase)),
                variables,
                CancellationToken);

            // The status stays "started"; the OperationCompleted receiver sets the final status
            // once the ids match.
            _deployOperationId = operation.Id;

            // Remember the operation so a view-model rebuild can re-attach and
            // keep showing deploy progress instead of looking idle.
            deployTracker.Track(spec.Id, operation.Id);
        }
        catch (Exception exception)
        {
            _deployStatus = "failed";
            _deployMessage = exception.Message;
            Messenger.Send(new PageStateChanged());
            Logger.LogError(exception, "Deploy of specification {SpecificationId} failed to start", spec.Id);
        }
    }

    // ===== Version rollback =====

    private void RollbackVersion(string? versionId)
    {
        // The version id and comment content are kept until the confirmation arrives.
        if (string.IsNullOrEmpty(versionId) || Specification is null)
            return;

        _rollbackVersionId = versionId;
        _rollbackContent = new SpecificationCommentContent();
        ShowConfirmationDialog(
            "Restore version",
            _rollbackContent,
            new RollbackSpecificationVersionConfirmedMessage(),
            "Restore",
            "Cancel",
            "CommentInputTemplate");
    }

    /// <summary>
    /// Both fields are read and cleared before Confirmed is checked, so a cancelled dialog also
    /// discards them.
    /// </summary>
    public void Receive(RollbackSpecificationVersionConfirmedMessage message)
    {
        var comment = _rollbackContent?.Comment;
        var versionId = _rollbackVersionId;
        _rollbackContent = null;
        _rollbackVersionId = null;

        if (!message.Confirmed || versionId is null)
            return;

        // A blank or whitespace comment is sent as null.
        _ = RollbackVersionAsync(versionId, string.IsNullOrWhiteSpace(comment) ? null : comment);
    }

    /// <summary>
    /// The restore stores the selected version's content as a new version. A missing version or
    /// missing content returns quietly, and errors go to OnError.
    /// </summary>
    private async Task RollbackVersionAsync(string versionId, string? comment)
    {
        try
        {
            if (Specification is null)
                return;

            // Restore the content of the selected version as a new version.
            var version = await catletSpecificationReaderService
                .GetVersionAsync(Specification.Id, versionId, CancellationToken);
            if (version?.Configuration?.Content is null)
                return;

            await catletSpecificationOperationService.UpdateAsync(
                Specification.Id,
                version.Configuration.Content,
                version.Configuration.ContentType ?? "application/yaml",
                null,
                comment, CancellationToken);
        }
        catch (Exception exception)
        {
            OnError(exception);
        }
    }

    // ===== Delete =====

    public void Receive(DeleteSpecificationsConfirmedMessage message)
    {
        // The ids come from the message, which DeleteSpecification fills with this specification's
        // id.
        if (message.Confirmed)
            _ = DeleteSpecificationAsync(message.SpecificationIds);
    }

    /// <summary>
    /// Deletes run one after another; the first failure stops the loop and skips LeaveToList.
    /// </summary>
    private async Task DeleteSpecificationAsync(string[] specificationIds)
    {
        try
        {
            foreach (var id in specificationIds)
                await catletSpecificationOperationService.DeleteAsync(id, false, CancellationToken);

            LeaveToList();
        }
        catch (Exception exception)
        {
            OnError(exception);
        }
    }

    private void DeleteSpecification()
    {
        var spec = Specification;
        if (spec is null)
            return;

        // Sets the specification's name as the confirmation phrase for a single-item delete.
        var content = new DeleteSpecificationsContent
        {
            ItemIds = [spec.Id],
            ItemNames = [spec.Name],
            IsMultiple = false,
            ConfirmationPhrase = spec.Name,
        };

        ShowConfirmationDialog(
            "Delete specification",
            content,
            new DeleteSpecificationsConfirmedMessage { SpecificationIds = content.ItemIds },
            "Delete",
            "Cancel",
            "BulkDeleteTemplate",
            obj =>
            {
                if (obj is not DeleteSpecificationsContent c) return false;
                if (c.IsValid) return true;
                c.ValidateAndMarkError();
                return false;
            });
    }

    /// <summary>
    /// Serves as the response message of the operation details dialog, whose only button closes it.
    /// </summary>
    private record OperationDetailsClosedResponse : IConfirmationResponse
    {
        public bool Confirmed { get; set; }
    }

    /// <summary>
    /// The dialog is opened first with empty content and filled in after the fetch; IsLoading is
    /// cleared on both success and failure.
    /// </summary>
    private async void ShowOperationDetails(string? operationId)
    {
        if (string.IsNullOrEmpty(operationId))
            return;

        var clientsFactory = GetClientsFactory();
        if (clientsFactory is null)
            return;

        var content = new Pelsara.App.ViewModels.Operations.OperationDetailsContent();

        Messenger.Send(new ShowConfirmationDialogMessage
        {
            Title = "Operation Details",
            Content = content,
            ResponseMessage = new OperationDetailsClosedResponse(),
            CloseButtonText = "Close",
            PrimaryButtonText = "",
            ContentTemplateKey = "OperationDetailsTemplate",
        });

        try
        {
            var operationsClient = clientsFactory.CreateOperationsClient();

            // Passing default as the token means the fetch is not tied to this page's
            // CancellationToken.
            var response = await operationsClient.GetAsync(
                operationId,
                expand: "tasks,resources,logs",
                cancellationToken: default);

            content.Operation = response.Value;
            content.IsLoading = false;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Failed to load operation details for {OperationId}", operationId);
            content.ErrorMessage = $"Failed to load operation details: {exception.Message}";
            content.IsLoading = false;
        }
    }

    /// <summary>
    /// Cancellation goes through the operation monitor for the current credentials' scope, and
    /// failures are only logged.
    /// </summary>
    private async void CancelOperation(string? operationId)
    {
        if (string.IsNullOrEmpty(operationId))
            return;

        var credentials = ConfigurationReader.GetCurrentCredentials();
        if (credentials is null)
            return;

        try { await operationMonitorService.CancelOperation(operationId, ConnectionScope.Key(credentials)); }
        catch (Exception exception) { Logger.LogError(exception, "Failed to cancel operation {OperationId}", operationId); }
    }

    // ===== View data =====

    private record ViewData(
        [property: JsonPropertyName("specification")] CatletSpecification? Specification,
        [property: JsonPropertyName("versions")] CatletSpecificationVersionInfo[] Versions,
        [property: JsonPropertyName("architectures")] string[] Architectures,
        [property: JsonPropertyName("artifacts")] SpecVariantInfo[] Artifacts,
        [property: JsonPropertyName("loading")] bool Loading,
        [property: JsonPropertyName("deploy_status")] string DeployStatus,
        [property: JsonPropertyName("deploy_message")] string? DeployMessage,
        [property: JsonPropertyName("deploy_environment")] string? DeployEnvironment,
        [property: JsonPropertyName("deploy_operation")] ComputeOperation? DeployOperation,
        [property: JsonPropertyName("deployments")] SpecDeploymentData[] Deployments);

    /// <summary>
    /// Prefers the id this instance holds, then the tracker's id, and returns null once the
    /// operation is no longer pending.
    /// </summary>
    private ComputeOperation? DeployOperation()
    {
        var operationId = _deployOperationId
                          ?? (Specification is not null ? deployTracker.GetOperationId(Specification.Id) : null);
        return FindPendingDeploy(operationId);
    }

    private SpecDeploymentData[] Deployments()
    {
        // Deployments of this spec, resolved against the catlet list so the
        // deployment rows can show the catlet of each environment.
        if (Specification is null)
            return [];

        // The "default" environment sorts first and the rest sort case-insensitively, so "test",
        // "default", "Prod" become default, Prod, test. The catlet is null when its id is not in
        // the loaded catlet list.
        return Specification.Deployments
            .OrderBy(d => string.Equals(d.Environment, "default", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(d => d.Environment, StringComparer.OrdinalIgnoreCase)
            .Select(d => new SpecDeploymentData(
                d.Environment,
                d.CatletId,
                catletReaderService.Catlets.FirstOrDefault(c => c.Id == d.CatletId)))
            .ToArray();
    }

    /// <summary>
    /// The deploy operation and deployment rows are recomputed on each call from the current
    /// pending operations and catlet list.
    /// </summary>
    public override object GetViewData() =>
        new ViewData(Specification, _versions, _architectures, _artifacts, _loading, _deployStatus, _deployMessage,
            _deployEnvironment, DeployOperation(), Deployments());

    public void Receive(SpecDeployConfirmedMessage message)
    {
        // The content is taken and cleared before any check, so a cancelled or mismatched
        // confirmation also drops it.
        var content = _deployContent;
        _deployContent = null;

        if (!message.Confirmed || content is null || Specification is null)
            return;

        // Ignores a confirmation whose specification id differs from the one shown.
        if (message.SpecificationId != Specification.Id)
            return;

        // Keys are case-insensitive, so two variables whose names differ only in case would make
        // ToDictionary throw an ArgumentException.
        var variables = content.Variables.ToDictionary(v => v.Name, v => v.EffectiveValue,
            StringComparer.OrdinalIgnoreCase);

        // The environment comes from the dialog's EffectiveEnvironment, not from the default.
        ExecuteDeploy(Specification, content.Architecture, content.EffectiveEnvironment, variables);
    }

    // ===== Handle Pending Operations Changes =====

    public void Receive(PendingOperationsChanged message)
    {
        // The deploy operation may have merged into this instance's list while
        // we weren't active; pick it up once loaded.
        ReattachPendingDeploy();
        // The page is refreshed even when nothing was reattached, since the pending list feeds
        // DeployOperation in the view data.
        Messenger.Send(new PageStateChanged());
    }

    public void Receive(CatletsChanged message)
    {
        // Deployment rows resolve catlet ids against the (async) catlet list;
        // refresh once that list has loaded.
        if (!message.Loading)
            Messenger.Send(new PageStateChanged());
    }

    // ===== Operation Results Changes =====

    public async void Receive(OperationCompleted message)
    {
        // Success maps to "succeeded", a cancelled operation to "cancelled" and anything else to
        // "failed". The operation's message is kept only for a failure.
        if (_deployOperationId is not null && message.Operation.Id == _deployOperationId)
        {
            _deployStatus = message.Success ? "succeeded"
                : message.Operation.IsCancelled ? "cancelled"
                : "failed";
            _deployMessage = _deployStatus == "failed" ? message.Operation.Message : null;
        }

        // The tracker entry is cleared whenever it matches, even if this instance never held the
        // id in its field.
        if (Specification is not null
            && deployTracker.GetOperationId(Specification.Id) == message.Operation.Id)
        {
            deployTracker.Clear(Specification.Id);
        }

        // Reloads after every completed operation, not only this specification's; LoadAsync sends
        // its own state messages.
        await LoadAsync();
        Messenger.Send(new PageStateChanged());
    }
}
