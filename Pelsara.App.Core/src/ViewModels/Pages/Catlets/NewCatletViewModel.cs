/*
 * Backs the catlet editor page: it takes the YAML text the editor view sends, parses it into a
 * catlet config, resolves and breeds its parent, and then either deploys the catlet or creates or
 * updates a catlet specification. The view sends string commands through HandleCommand, and
 * results come back as observable properties that GetViewData packs into one record. A submit
 * state string moves from idle to busy and, for deploys, on to deploying and then succeeded or
 * failed; BeginSubmit and EndSubmit bracket each submission. Confirmation dialogs are sent as
 * messages, and their answers arrive through the Receive overloads, with the pending dialog
 * content or operation id held in fields in between. Activation loads projects, config options,
 * search keys and API capability, and loads a specification being edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Azure;
using Dbosoft.MVVM;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels.Operations;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Yaml;
using Pelsara.GenePool.Client;
using Pelsara.GenePool.Model.Responses;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using YamlDotNet.RepresentationModel;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public partial class NewCatletViewModel : CatletConfigViewModelBase,
    IRecipient<OperationCompleted>,
    IRecipient<SaveSpecificationCommentConfirmedMessage>,
    IRecipient<DeployCatletConfirmedMessage>
{
    /// <summary>
    /// The architecture choices offered to the view; the default selection is the first entry.
    /// </summary>
    private static readonly string[] AvailableArchitectures = { "hyperv/amd64", "azure/amd64" };

    /// <summary>
    /// Scope requested from the gene pool client when the user has a stored credential.
    /// </summary>
    private const string GenePoolUserReadScope = "User.Read";

    /// <summary>
    /// Injected services, assigned once in the constructor and never replaced.
    /// </summary>
    private readonly ISystemInfoService _systemInfoService;
    private readonly ISettings _settings;
    private readonly IAccountService _accountService;
    private readonly IProjectManagementService _projectManagementService;
    private readonly IConfigOptionsService _configOptionsService;
    private readonly ICatletDeploymentService _catletDeploymentService;
    private readonly ICatletSpecificationReaderService _specificationReaderService;
    private readonly ICatletSpecificationOperationService _specificationOperationService;
    private readonly ISpecificationNavigationState _specNavState;

    /// <summary>
    /// Holds the comment dialog content from the moment the dialog is shown until the confirmation
    /// message is received, so Receive can read the typed comment.
    /// </summary>
    private SpecificationCommentContent? _commentContent;

    /// <summary>
    /// Set by ResolveSpecsSupported when the API version is at least 1.2; HeaderTitle is notified
    /// as well because the title depends on this flag through AuthoringSpecification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    private bool _specsSupported;

    /// <summary>
    /// Never reset, so one instance of this page loads its edit specification at most once.
    /// </summary>
    private bool _editSpecificationLoaded;

    /// <summary>
    /// When set before activation, the page edits this specification in place: the header changes,
    /// the latest version's content is loaded, and saving validates, asks for a comment and then
    /// creates a new version.
    /// </summary>
    public CatletSpecification? EditSpecification { get; set; }

    /// <summary>
    /// When set (wizard context), the editor deploys the catlet directly
    /// instead of authoring a specification.
    /// </summary>
    public bool DeployDirectly { get; set; }

    /// <summary>
    /// Wizard context: true when the API is 1.2+ (<see cref="SpecsSupported"/>)
    /// and the user did not choose to deploy directly (<see cref="DeployDirectly"/>).
    /// Legacy API without specification endpoints does not imply this flag.
    /// </summary>
    private bool AuthoringSpecification => SpecsSupported && !DeployDirectly;

    /// <summary>
    /// Editing takes precedence over the other titles. For example, SpecsSupported true and
    /// DeployDirectly false gives "New specification", and a legacy API gives "New catlet".
    /// </summary>
    public override string HeaderTitle
    {
        get
        {
            if (EditSpecification is not null) return "Edit specification";
            return AuthoringSpecification ? "New specification" : "New catlet";
        }
    }

    /// <summary>
    /// The current editor text, which is what gets parsed, validated and saved. InitialSource is
    /// the text the code pushes to the editor when it rewrites the source itself.
    /// </summary>
    [ObservableProperty]
    private string? _catletSource = "";

    [ObservableProperty]
    private string? _initialSource = "";

    /// <summary>
    /// The effective config shown to the view: the authored config bred with its parent when a
    /// parent resolved, otherwise the authored config as it stands.
    /// </summary>
    [ObservableProperty]
    private CatletConfig? _config;

    /// <summary>
    /// Stays null until fetched. Offline or failed lookups store an empty response, so OnActivated
    /// does not fetch again.
    /// </summary>
    [ObservableProperty]
    private GetSearchKeysResponse? _searchApiKeys;

    [ObservableProperty]
    private List<ProjectInfo>? _availableProjects;

    /// <summary>
    /// Empty until GetAvailableProjects auto-selects a project, or until the user or the config
    /// sets one.
    /// </summary>
    [ObservableProperty]
    private string _selectedProject = "";

    [ObservableProperty]
    private List<EnvironmentOptionInfo>? _availableEnvironments;

    [ObservableProperty]
    private List<string>? _availableDatastores;

    [ObservableProperty]
    private string[] _selectedArchitectures = { "hyperv/amd64" };

    /// <summary>
    /// Variables the deploy needs from the user; an empty array lets DeployCatlet deploy without
    /// showing the variables dialog.
    /// </summary>
    [ObservableProperty]
    private DeployVariable[]? _deployVariables;

    /// <summary>
    /// Holds one of the SubmitStates constants; the view receives it as a plain string.
    /// </summary>
    [ObservableProperty]
    private string _submitState = SubmitStates.Idle;

    [ObservableProperty]
    private string? _deployedCatletName;

    [ObservableProperty]
    private string? _submitError;

    /// <summary>
    /// Id of the deploy operation being tracked. OnOperationCompleted messages are matched against
    /// it, and it is cleared when the source is reparsed or after the success display.
    /// </summary>
    private string? _deployOperationId;

    /// <summary>
    /// Variables dialog content kept between showing the deploy dialog and receiving
    /// DeployCatletConfirmedMessage.
    /// </summary>
    private SpecDeployContent? _deployContent;

    /// <summary>
    /// True while ParseAndResolve waits for a parent to resolve; GetViewData ORs it with the base
    /// ResolvingParent flag.
    /// </summary>
    private bool _initialResolvingParent;

    /// <summary>
    /// Appends this page's observable properties to the base list of view-state property names.
    /// </summary>
    protected override string[] GetViewStateProperties() =>
    [
        .. base.GetViewStateProperties(),
        nameof(InitialSource),
        nameof(CatletSource),
        nameof(Config),
        nameof(ParentConfig),
        nameof(ParentResolveError),
        nameof(SearchApiKeys),
        nameof(AvailableProjects),
        nameof(SelectedProject),
        nameof(AvailableEnvironments),
        nameof(AvailableDatastores),
        nameof(SelectedArchitectures),
        nameof(DeployVariables),
        nameof(SubmitState),
        nameof(DeployedCatletName),
        nameof(SubmitError)
    ];

    /// <summary>
    /// Builds the snapshot for the view. LocalConnection is true whenever the current client
    /// configuration is not named "default", which includes the case with no current client,
    /// because null differs from "default".
    /// </summary>
    public override object GetViewData()
    {
        return new ViewData(
            InitialSource,
            CatletSource,
            Config,
            ParentConfig,
            ConfigurationReader.CurrentClient?.Configuration != "default",
            ResolvingParent || _initialResolvingParent,
            ParentResolveError,
            SearchApiKeys,
            _settings.HasCreatedCatlets,
            AvailableProjects,
            SelectedProject,
            AvailableEnvironments,
            AvailableDatastores,
            DeployVariables,
            SubmitState,
            DeployedCatletName,
            SubmitError,
            AuthoringSpecification,
            EditSpecification is not null,
            SelectedArchitectures,
            AvailableArchitectures);
    }

    /// <summary>
    /// Leaving the page refreshes the parent catlets list so that newly deployed or created items
    /// show up there.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (Parent is CatletsViewModel catletsVm)
            catletsVm.RefreshAll();

        base.OnDeactivated();
    }

    /// <summary>
    /// Each lookup runs only while its property is still null, so reactivating the page reuses
    /// earlier results. Specification support is checked again on every activation.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();

        if (SearchApiKeys == null)
            GetSearchApiKeys();

        if (AvailableProjects == null)
            _ = GetAvailableProjects();

        if (AvailableEnvironments == null)
            _ = GetConfigOptions();

        _ = ResolveSpecsSupported();

        if (EditSpecification is not null && !_editSpecificationLoaded)
            _ = LoadSpecificationForEdit();
    }

    /// <summary>
    /// Only stores the services; no data is loaded until the page is activated.
    /// </summary>
    public NewCatletViewModel(
        IMessenger messenger,
        ISystemInfoService systemInfoService,
        ILogger log,
        IEnvironment environment,
        ISettings settings,
        IAccountService accountService,
        IPelsaraConfigurationReaderService configurationReader,
        IProjectManagementService projectManagementService,
        IConfigOptionsService configOptionsService,
        ICatletDeploymentService deploymentService,
        ICatletSpecificationReaderService specificationReaderService,
        ICatletSpecificationOperationService specificationOperationService,
        ISpecificationNavigationState specNavState)
        : base(messenger, log, environment, configurationReader)
    {
        _systemInfoService = systemInfoService;
        _settings = settings;
        _accountService = accountService;
        _projectManagementService = projectManagementService;
        _configOptionsService = configOptionsService;
        _catletDeploymentService = deploymentService;
        _specificationReaderService = specificationReaderService;
        _specificationOperationService = specificationOperationService;
        _specNavState = specNavState;
    }

    /// <summary>
    /// Best-effort resolution of <see cref="SpecsSupported"/> when the
    /// page is hosted standalone (no wizard page carries the flag). Reads the
    /// api-version metadata only.
    /// </summary>
    private async Task ResolveSpecsSupported()
    {
        // With no clients factory, or on any error, SpecsSupported keeps its current value;
        // failures are logged at debug level only.
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
                return;

            var apiVersion = await GetApiVersion(clientsFactory);
            SpecsSupported = apiVersion.IsCompatible(1, 2);
        }
        catch (System.Exception ex)
        {
            Logger.LogDebug(ex, "could not resolve specification support");
        }
    }

    /// <summary>
    /// Loads the specification that is being edited in place: its catlet name and project,
    /// and the configuration of its latest version as the source to edit.
    /// </summary>
    private async Task LoadSpecificationForEdit()
    {
        // Returns without setting the loaded flag when there is no latest version, so a later
        // activation tries again.
        var spec = EditSpecification;
        if (spec?.Latest is null)
            return;

        // mark as loaded so that a repeated activation does not start a duplicate load
        _editSpecificationLoaded = true;

        try
        {
            if (spec.Project?.Name != null)
                SelectedProject = spec.Project.Name;

            // Fetches the latest version, which carries both the variants and the configuration
            // text.
            var specVersion = await _specificationReaderService.GetVersionAsync(
                spec.Id, spec.Latest.Id, CancellationToken);

            // The selected architectures are taken from the version's variants. For example,
            // variants hyperv/amd64, hyperv/amd64 and an empty one give ["hyperv/amd64"]; with no
            // usable variants the current selection is kept.
            var architectures = (specVersion?.Variants ?? [])
                .Select(v => v.Architecture)
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct()
                .ToArray();
            if (architectures.Length > 0)
                SelectedArchitectures = architectures;

            // The content is set as both initial and current text, so the editor shows it and
            // ParseAndResolve, which reads CatletSource, parses the same text.
            if (specVersion?.Configuration?.Content is { } content)
            {
                InitialSource = content;
                CatletSource = content;
                ParseAndResolve();
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not load specification {SpecificationId} for editing", spec.Id);
            // The loaded flag stays set after a failure, so a later activation does not retry the
            // load.
            OnError(ex);
        }
    }

    /// <summary>
    /// Offline, an empty key response is stored instead of calling the gene pool, so the view still
    /// gets a non-null value.
    /// </summary>
    private async void GetSearchApiKeys()
    {
        try
        {
            if (!_systemInfoService.HasInternetConnection())
            {
                SearchApiKeys = new GetSearchKeysResponse("");
                return;
            }

            var credential = _accountService.GetCredential();

            // Without a credential an anonymous user client is used; with one, the client
            // authenticates against the identity endpoint and asks for the User.Read scope.
            var client = credential is null
                ? new GenePoolClient().GetUserClient()
                : new GenePoolClient(DbosoftIdpSettings.ApiEndpoint, credential,
                        new GenePoolClientOptions(GenePoolClientOptions.ServiceVersion.V1,
                            "https://genepool-api.pelsara.io", false)
                        {
                            Scopes = [GenePoolUserReadScope]
                        },
                        null)
                    .GetUserClient();

            SearchApiKeys = await client.GetSearchKeysAsync();
        }
        catch (System.Exception ex){
            SearchApiKeys = new GetSearchKeysResponse("");
            Logger.LogError(ex, "could not get search api keys");
        }
    }

    /// <summary>
    /// Loads the projects and, only when no project is selected yet, picks "default" or else the
    /// first project, so a selection made earlier survives a refresh.
    /// </summary>
    private async Task GetAvailableProjects()
    {
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
            {
                // No clients factory means no projects; ParseAndResolve then reports that no
                // projects are available when the source has a parent.
                AvailableProjects = new List<ProjectInfo>();
                return;
            }

            var projects = await _projectManagementService.GetAvailableProjects(clientsFactory, CancellationToken);
            AvailableProjects = projects;

            // Auto-select "default" project if nothing is selected yet
            if (string.IsNullOrEmpty(SelectedProject))
            {
                var defaultProject = projects.FirstOrDefault(p => p.Name == "default");
                if (defaultProject != null)
                {
                    SelectedProject = defaultProject.Name;
                }
                else if (projects.Any())
                {
                    // If 'default' doesn't exist, select the first project
                    SelectedProject = projects.First().Name;
                }
            }
        }
        catch (System.Exception ex)
        {
            // An empty list replaces any earlier list on failure, and the error is also surfaced
            // through OnError.
            AvailableProjects = new List<ProjectInfo>();
            Logger.LogError(ex, "could not get available projects");
            OnError(ex);
        }
    }

    /// <summary>
    /// If there is no factory, or the service returns null, AvailableEnvironments stays null and
    /// the next activation tries again. Errors are logged at debug level only.
    /// </summary>
    private async Task GetConfigOptions()
    {
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
                return;

            var configOptions = await _configOptionsService.GetConfigOptionsAsync(clientsFactory, CancellationToken);
            if (configOptions == null)
                return;

            AvailableEnvironments = configOptions.Environments;
            AvailableDatastores = configOptions.Datastores;
        }
        catch (System.Exception ex)
        {
            Logger.LogDebug(ex, "could not get config options");
        }
    }

    /// <summary>
    /// Waits for the create operation. On completion it selects the new project, reloads the list
    /// and reparses the source; on failure it reports the status message. Any other status, or a
    /// null operation, does nothing.
    /// </summary>
    private async void CreateProject(string projectName)
    {
        try
        {
            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
            {
                Logger.LogError("ClientsFactory is null, cannot create project");
                return;
            }

            var op = await _projectManagementService.CreateProject(clientsFactory, projectName, CancellationToken);
            if (op?.Status == OperationStatus.Completed)
            {
                Logger.LogDebug("Project created successfully: {ProjectName}", projectName);
                // Selecting the project before reloading the list keeps GetAvailableProjects from
                // auto-selecting another one, because SelectedProject is no longer empty.
                SelectedProject = projectName;

                await GetAvailableProjects();
                Logger.LogDebug("Available projects updated, count: {Count}", AvailableProjects?.Count ?? 0);

                // Retry parent resolution now that the project exists
                if (!string.IsNullOrEmpty(CatletSource))
                {
                    Logger.LogDebug("Retrying parent resolution after project creation");

                    // Update config project to match selected project
                    if (Config != null)
                        Config.Project = SelectedProject;

                    ParseAndResolve();
                }

                Messenger.Send(new PageStateChanged());
            }
            else if (op?.Status == OperationStatus.Failed)
            {
                var error = $"Failed to create project {projectName}. Message: {op.StatusMessage}";
                Logger.LogError("Failed to create project {ProjectName}. Operation: {@Operation}", projectName, op);
                OnError(new Exception(error));
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not create project {ProjectName}", projectName);
            OnError(ex);
        }
    }

    /// <summary>
    /// Dispatches the string commands coming from the view; command names it does not know are
    /// passed to the base class.
    /// </summary>
    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "update_catlet":
                // Text identical to the current source is ignored, so an echo from the editor does
                // not trigger another parse and parent resolve.
                if (data == null || data == CatletSource) break;
                CatletSource = data;
                ParseAndResolve();
                break;
            // Only tells the host that the page state changed.
            case "content_set":
                Messenger.Send(new PageStateChanged());
                break;
            case "set_parent":
                if (data == null) break;
                SetCatletParent(data);
                break;
            case "update_config":
                if (data == null) break;
                UpdateConfig(data);
                break;
            case "deploy_catlet":
                DeployCatlet();
                break;
            case "save_specification":
                SaveSpecification(data);
                break;
            case "show_operation_details":
                ShowDeploymentOperationDetails();
                break;
            case "get_projects":
                GetAvailableProjects();
                break;
            case "create_project":
                if (data != null)
                {
                    Logger.LogInformation("Received create_project command with data: {Data}", data);
                    CreateProject(data);
                }
                else
                {
                    Logger.LogWarning("Received create_project command with null data");
                }
                break;
            case "set_project":
                // A project change reparses the source because the project takes part in parent
                // resolution and in the parent cache check.
                if (data != null && data != SelectedProject)
                {
                    SelectedProject = data;
                    //parse catlet, resolve parent and set as config if required nor parsable
                    if (!string.IsNullOrWhiteSpace(CatletSource))
                        ParseAndResolve();
                }
                break;
            case "set_architectures":
                if (data != null)
                    SetSelectedArchitectures(data);

                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Expects a JSON string array. For example, ["azure/amd64","","azure/amd64"] becomes
    /// ["azure/amd64"]. Invalid JSON is ignored, and a JSON null leaves the selection unchanged.
    /// </summary>
    private void SetSelectedArchitectures(string data)
    {
        try
        {
            var architectures = JsonSerializer.Deserialize<string[]>(data);
            if (architectures != null)
                SelectedArchitectures = architectures.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToArray();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "could not parse selected architectures");
        }
    }

    /// <summary>
    /// The idle check prevents a second submission while one is running. Non-blank data replaces
    /// the source first; a blank source returns before BeginSubmit, so the state stays idle.
    /// </summary>
    private void SaveSpecification(string? data)
    {
        if (SubmitState != SubmitStates.Idle)
            return;

        if (!string.IsNullOrWhiteSpace(data))
            CatletSource = data;

        if (string.IsNullOrWhiteSpace(CatletSource))
            return;

        // Both branches run asynchronously and finish with EndSubmit, either directly or through
        // the comment dialog's Receive.
        BeginSubmit();

        if (EditSpecification is not null)
        {
            // Editing validates first and asks for a comment; a new specification is created
            // straight away with no comment.
            _ = ValidateThenPromptForCommentAsync();
        }
        else
        {
            _ = CreateSpecificationAsync();
        }
    }

    /// <summary>
    /// Validates the in-place edited specification first. Only a specification the controller
    /// accepts is worth saving, so a validation error is shown in place instead of being
    /// left to fail the update operation later.
    /// </summary>
    private async Task ValidateThenPromptForCommentAsync()
    {
        if (!await ValidateSpecificationAsync())
        {
            // No dialog is shown here, so the submission has to end at this point or the page
            // would stay busy.
            EndSubmit();
            return;
        }

        // Stored so Receive can read the comment the user types into this content object.
        _commentContent = new SpecificationCommentContent();
        ShowConfirmationDialog("Update specification", _commentContent,
            new SaveSpecificationCommentConfirmedMessage(), "Update", "Cancel",
            "CommentInputTemplate");
    }

    /// <summary>
    /// Asks the controller whether the specification passes validation and waits for the
    /// completed validation operation. A configuration the controller reports as invalid
    /// is shown as a recoverable error and <c>false</c> is returned; only errors of the
    /// request itself are treated as failures of this operation.
    /// </summary>
    private async Task<bool> ValidateSpecificationAsync()
    {
        try
        {
            // An empty selection is sent as null rather than as an empty array.
            var architectures = SelectedArchitectures.Length > 0 ? SelectedArchitectures : null;

            var started = await _specificationOperationService.ValidateAsync(
                CatletSource, "application/yaml", architectures, CancellationToken);

            // Without a clients factory the completion wait is skipped, and a started validation
            // counts as passed.
            var clientsFactory = GetClientsFactory();
            if (clientsFactory is not null)
            {
                var operationResult = await clientsFactory.CreateOperationsClient()
                    .WaitForCompletionAsync(started.Id, CancellationToken);

                if (operationResult is { Status: OperationStatus.Failed })
                {
                    Logger.LogDebug("catlet specification validation reported invalid: {Message}",
                        operationResult.StatusMessage);
                    SubmitError = string.IsNullOrWhiteSpace(operationResult.StatusMessage)
                        ? "The specification is invalid."
                        : operationResult.StatusMessage;
                    return false;
                }

                // Any outcome other than Failed or Completed, such as a cancelled operation, stops
                // the save.
                if (operationResult is { Status: not OperationStatus.Completed })
                {
                    SubmitError = "The validation was cancelled.";
                    return false;
                }
            }

            return true;
        }
        catch (RequestFailedException ex) when (ex.TryGetBadRequestMessage() is { } message)
        {
            Logger.LogError(ex, "validating catlet specification was rejected");
            SubmitError = message;
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not validate catlet specification");
            OnError(ex);
            return false;
        }
    }

    /// <summary>
    /// Reads and clears the pending comment content. A cancelled dialog ends the submission, and a
    /// blank comment is sent as null.
    /// </summary>
    public void Receive(SaveSpecificationCommentConfirmedMessage message)
    {
        var comment = _commentContent?.Comment;
        _commentContent = null;

        if (!message.Confirmed)
        {
            EndSubmit();
            return;
        }

        _ = UpdateSpecificationAsync(string.IsNullOrWhiteSpace(comment) ? null : comment);
    }

    /// <summary>
    /// The selected project is looked up by name and its Id must parse as a Guid; otherwise an
    /// error is raised and the finally block still ends the submission.
    /// </summary>
    private async Task CreateSpecificationAsync()
    {
        try
        {
            var project = AvailableProjects?.FirstOrDefault(p => p.Name == SelectedProject);
            if (project is null || !Guid.TryParse(project.Id, out var projectId))
            {
                OnError(new Exception($"Project '{SelectedProject}' not found."));
                return;
            }

            var architectures = SelectedArchitectures.Length > 0 ? SelectedArchitectures : null;

            var op = await _specificationOperationService.CreateAsync(
                projectId, CatletSource, "application/yaml", architectures, comment: null, CancellationToken);

            // Set only after the create call returned without throwing.
            _settings.HasCreatedCatlets = true;

            // The controller creates the specification with a generated name.
            var specificationId = op.Resources?
                .FirstOrDefault(r => r.ResourceType.ToString().Contains("Specification", StringComparison.OrdinalIgnoreCase))
                ?.ResourceId;

            // Creating is not deploying: hand over to the specifications list, which
            // shows the status and offers deploy for the new specification.
            _specNavState.ReturnToSpecifications = true;
            _specNavState.PendingSpecificationId = specificationId;
            Messenger.Send(new GotoPathMessage(["catlets", "specs"]));
        }
        catch (RequestFailedException ex) when (ex.TryGetBadRequestMessage() is { } message)
        {
            Logger.LogError(ex, "creating catlet specification was rejected");
            SubmitError = message;
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not create catlet specification");
            OnError(ex);
        }
        finally
        {
            // Runs on every path, including after navigation has been requested, so the busy state
            // never outlives this call.
            EndSubmit();
        }
    }

    /// <summary>
    /// Waits for the update operation so that a failed or cancelled update shows an error here
    /// instead of navigating away.
    /// </summary>
    private async Task UpdateSpecificationAsync(string? comment)
    {
        if (EditSpecification is null)
        {
            EndSubmit();
            return;
        }

        try
        {
            var architectures = SelectedArchitectures.Length > 0 ? SelectedArchitectures : null;

            // Creates a new version of the specification.
            var op = await _specificationOperationService.UpdateAsync(
                EditSpecification.Id, CatletSource, "application/yaml", architectures, comment, CancellationToken);

            // Without a clients factory the wait is skipped and the update is treated as
            // successful.
            var clientsFactory = GetClientsFactory();
            if (clientsFactory is not null)
            {
                var operationResult = await clientsFactory.CreateOperationsClient()
                    .WaitForCompletionAsync(op.Id, CancellationToken);

                if (operationResult is { Status: OperationStatus.Failed })
                {
                    Logger.LogError("updating catlet specification {SpecificationId} failed: {Message}",
                        EditSpecification.Id, operationResult.StatusMessage);
                    SubmitError = string.IsNullOrWhiteSpace(operationResult.StatusMessage)
                        ? "The specification update failed. No new version was created."
                        : operationResult.StatusMessage;
                    return;
                }

                if (operationResult is { Status: not OperationStatus.Completed })
                {
                    SubmitError = "The specification update was cancelled. No new version was created.";
                    return;
                }
            }

            _settings.HasCreatedCatlets = true;
            NavigateBack();
        }
        catch (RequestFailedException ex) when (ex.TryGetBadRequestMessage() is { } message)
        {
            Logger.LogError(ex, "updating catlet specification was rejected");
            SubmitError = message;
        }
        catch (OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not update catlet specification");
            OnError(ex);
        }
        finally
        {
            EndSubmit();
        }
    }

    /// <summary>
    /// Clears the previous error so it does not show during the new submission.
    /// </summary>
    private void BeginSubmit()
    {
        SubmitError = null;
        SubmitState = SubmitStates.Busy;
        Messenger.Send(new PageStateChanged());
    }

    /// <summary>
    /// Only busy goes back to idle. For example, after ExecuteDeploy has set Deploying, its finally
    /// block leaves that state alone and only notifies the view.
    /// </summary>
    private void EndSubmit()
    {
        if (SubmitState == SubmitStates.Busy)
            SubmitState = SubmitStates.Idle;

        Messenger.Send(new PageStateChanged());
    }

    /// <summary>
    /// Takes a JSON config from the view and turns it into commented YAML that becomes both the
    /// initial and the current source. When authoring a specification, a project in the config
    /// moves to the picker and is removed from the document.
    /// </summary>
    private void UpdateConfig(string data)
    {
        try
        {
            var newConfig = CatletConfigJsonSerializer.Deserialize(data);

            // In specification-authoring mode the project belongs to Deploy, not the
            // document. Extract it into the Project picker and strip it from the config.
            if (AuthoringSpecification)
            {
                if (!string.IsNullOrWhiteSpace(newConfig.Project))
                    SelectedProject = newConfig.Project;

                newConfig.Project = null;
            }

            Config = newConfig;

            InitialSource = CatletConfigYamlSerializer.Serialize(Config);
            // Lowercases a String type value that follows "type:". For example, "  type: String"
            // becomes "  type: string".
            InitialSource = Regex.Replace(InitialSource, @"(\s+type:\s*)String\b", "$1string");
            // Wraps the generated YAML in explanatory comment lines before and after it.
            InitialSource = "\r\n\r\n# This is the catlet specification that was generated from \r\n# your input: \r\n\r\n" + InitialSource +
                            "\r\n# You can also further define catlet settings.\r\n# This editor supports IntelliSense, just press Ctrl-Space to see all available settings. \r\n# Catlet specification documentation:\r\n# https://docs.example/docs/refs/specification-files#catlet-specification\r\n\r\n# To learn how to write your own catlet spec with \r\n# fodder, variables, and more, see our tutorials: \r\n# https://docs.example/resources/tutorials\r\n";
            CatletSource = InitialSource;

            ParseAndResolve();
        }
        catch (System.Exception ex)
        {
            Logger.LogDebug(ex, "could not update catlet config");
        }
    }

    /// <summary>
    /// Queries the variables for the authored, unbred config. It falls back to an empty array when
    /// authoring a specification, when there is no factory, when the API is older than 1.1, or on
    /// any error.
    /// </summary>
    private async Task ResolveDeployVariables(CatletConfig authored)
    {
        try
        {
            // Specification authoring never deploys, so the controller-side variable
            // resolution (and its apiVersion 1.1 precondition) is skipped entirely.
            if (AuthoringSpecification)
            {
                DeployVariables = System.Array.Empty<DeployVariable>();
                return;
            }

            var clientsFactory = GetClientsFactory();
            if (clientsFactory == null)
            {
                DeployVariables = System.Array.Empty<DeployVariable>();
                return;
            }

            var apiVersion = await GetApiVersion(clientsFactory);
            if (!apiVersion.IsCompatible(1, 1))
            {
                DeployVariables = System.Array.Empty<DeployVariable>();
                return;
            }

            var variables = await _catletDeploymentService.GetDeploymentVariables(authored, CancellationToken);
            DeployVariables = variables
                .Select(DeployVariable.From)
                .ToArray();
        }
        catch (System.Exception ex)
        {
            Logger.LogDebug(ex, "could not resolve deployment variables");
            DeployVariables = System.Array.Empty<DeployVariable>();
        }
    }

    /// <summary>
    /// Does nothing unless the page is idle and a config exists. With no variables the deploy
    /// starts at once; otherwise a variables dialog is shown first.
    /// </summary>
    private void DeployCatlet()
    {
        if (SubmitState != SubmitStates.Idle || Config is null)
            return;

        BeginSubmit();

        var variables = DeployVariables ?? System.Array.Empty<DeployVariable>();
        if (variables.Length == 0)
        {
            ExecuteDeploy(new Dictionary<string, string>());
            return;
        }

        _deployContent = new SpecDeployContent
        {
            SpecificationName = Config.Name ?? "",
            DeployedEnvironments = Array.Empty<string>(),
            ShowEnvironment = false,
            Architecture = "",
            Variables = new ObservableCollection<DeployVariableInput>(variables.Select(v => new DeployVariableInput
            {
                Name = v.Name,
                Type = v.Type,
                Secret = v.Secret,
                Required = v.Required,
                // Boolean variables use the checkbox value instead of the text value.
                Value = v.Type == "boolean" ? "" : (v.Value ?? ""),
                BoolValue = v.Value == "true"
            }))
        };

        // The validator keeps the dialog open until the content is valid; any content that is not
        // a SpecDeployContent is rejected.
        ShowConfirmationDialog("Deploy", _deployContent,
            new DeployCatletConfirmedMessage(), "Deploy", "Cancel", "DeploySpecificationTemplate",
            obj =>
            {
                if (obj is not SpecDeployContent content)
                    return false;

                if (content.IsValid)
                    return true;

                content.ValidateAndMarkError();
                return false;
            });
    }

    /// <summary>
    /// Takes and clears the pending dialog content. A cancelled dialog, or no content, ends the
    /// submission. Variable names are matched ignoring case.
    /// </summary>
    public void Receive(DeployCatletConfirmedMessage message)
    {
        var content = _deployContent;
        _deployContent = null;

        if (!message.Confirmed || content is null)
        {
            EndSubmit();
            return;
        }

        var values = content.Variables.ToDictionary(
            v => v.Name,
            v => v.EffectiveValue,
            System.StringComparer.OrdinalIgnoreCase);

        ExecuteDeploy(values);
    }

    /// <summary>
    /// Records the catlet name and clears the tracked operation before the call, then deploys a
    /// config parsed again from the source text. On success the state becomes Deploying, which the
    /// EndSubmit in the finally block keeps.
    /// </summary>
    private async void ExecuteDeploy(IReadOnlyDictionary<string, string> variableValues)
    {
        if (Config is null)
        {
            EndSubmit();
            return;
        }

        DeployedCatletName = Config.Name;
        _deployOperationId = null;
        Messenger.Send(new PageStateChanged());

        try
        {
            var config = CatletConfigYamlSerializer.Deserialize(CatletSource!);
            var operation = await _catletDeploymentService.DeployCatlet(config, variableValues, CancellationToken);
            _deployOperationId = operation.Id;
            SubmitState = SubmitStates.Deploying;
            _settings.HasCreatedCatlets = true;
        }
        catch (RequestFailedException ex) when (ex.TryGetBadRequestMessage() is { } message)
        {
            Logger.LogError(ex, "catlet deploy was rejected");
            SubmitError = message;
        }
        catch (System.Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            EndSubmit();
        }
    }

    /// <summary>
    /// Ignores operations other than the tracked deploy. State changes run through the application
    /// dispatcher: success shows as succeeded, a cancelled operation returns to idle, and anything
    /// else shows as failed.
    /// </summary>
    public async void Receive(OperationCompleted message)
    {
        if (_deployOperationId == null || message.Operation.Id != _deployOperationId)
            return;

        var completedId = _deployOperationId;
        Application.Current.Dispatcher.Invoke(() =>
        {
            SubmitState = message.Success
                ? SubmitStates.DeploySucceeded
                : message.Operation.IsCancelled
                    ? SubmitStates.Idle
                    : SubmitStates.DeployFailed;

            Messenger.Send(new PageStateChanged());
        });

        if (!message.Success)
            return;

        // The success state shows for a moment before the view returns to idle.
        try
        {
            // Cancelling the page's token skips the return to idle.
            await Task.Delay(5000, CancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Returns to idle only if no reparse or new deploy has replaced or cleared the tracked
            // operation during the delay.
            if (_deployOperationId != completedId)
                return;

            _deployOperationId = null;
            SubmitState = SubmitStates.Idle;
            Messenger.Send(new PageStateChanged());
        });
    }

    /// <summary>
    /// Response type for the operation details dialog, which has only a close button.
    /// </summary>
    private record OperationDetailsClosedResponse : IConfirmationResponse
    {
        public bool Confirmed { get; set; }
    }

    /// <summary>
    /// Shows the dialog first with an empty content object, then fills that same object with the
    /// operation, including its tasks, resources and logs, or with an error message.
    /// </summary>
    private async void ShowDeploymentOperationDetails()
    {
        var operationId = _deployOperationId;
        if (operationId == null)
            return;

        var clientsFactory = GetClientsFactory();
        if (clientsFactory == null)
            return;

        var content = new OperationDetailsContent();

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
            var operation = await clientsFactory.CreateOperationsClient().GetAsync(
                operationId, expand: "tasks,resources,logs");

            content.Operation = operation.Value;
            content.IsLoading = false;
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "Failed to load operation details for {OperationId}", operationId);
            content.ErrorMessage = $"Failed to load operation details: {ex.Message}";
            content.IsLoading = false;
        }
    }

    /// <summary>
    /// Writes a validated parent reference into the YAML: it replaces an existing parent line, adds
    /// the parent after the name line, or prepends it. For example, "name: web" with parent
    /// org/base/1.0 becomes "name: web\nparent: org/base/1.0". A root that is not a mapping throws
    /// and is logged.
    /// </summary>
    private void SetCatletParent(string parent)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(parent))
                return;

            var validatedParent = GeneSetIdentifier.NewValidation(parent);
            if (validatedParent.IsFail)
                return;

            if (string.IsNullOrWhiteSpace(CatletSource))
            {
                // With no source yet, a document that contains only the parent line becomes the
                // initial text.
                InitialSource = $"parent: {parent}";
                ParseAndResolve();
                return;
            }

            using var inputReader = new StringReader(CatletSource);
            var yaml = new YamlStream();
            yaml.Load(inputReader);

            var yamlMappingNode = (YamlMappingNode)yaml.Documents[0].RootNode;

            var newContent = CatletSource;
            if (yamlMappingNode.Children.TryGetValue("parent", out var oldParent))
            {
                var parentRegEx = new Regex($"parent:\\s+{oldParent}");
                newContent = parentRegEx.Replace(newContent, $"parent: {parent}");
            }
            else if (yamlMappingNode.Children.TryGetValue("name", out var name))
            {
                var nameString = name.ToString();
                var nameRegEx = new Regex($"name:\\s+{nameString}");
                newContent = nameRegEx.Replace(newContent, $"name: {nameString}\nparent: {parent}");
            }
            else
            {
                newContent = $"parent: {parent}\n" + newContent;
            }

            InitialSource = newContent;
            ParseAndResolve();
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not set catlet parent");
        }
    }

    /// <summary>
    /// Parses the source and chooses the effective config: no parent, a cached parent, an invalid
    /// parent reference, no projects, or a fresh resolve followed by breeding. The project used for
    /// resolving is the config's project, then the selected one, then "default".
    /// </summary>
    private async void ParseAndResolve()
    {
        try
        {
            //change back to idle
            switch (SubmitState)
            {
                // Editing after a deploy clears the result and stops tracking the operation, so a
                // late OperationCompleted for it is ignored.
                case SubmitStates.Deploying:
                case SubmitStates.DeploySucceeded:
                case SubmitStates.DeployFailed:
                    SubmitState = SubmitStates.Idle;
                    _deployOperationId = null;
                    break;
            }

            // A document that deserializes to null leaves the current config as it is.
            var authored = CatletConfigYamlSerializer.Deserialize(CatletSource!);
            if (authored is null)
                return;

            if (authored.Parent is null)
            {
                Config = authored;
                DeployVariables = System.Array.Empty<DeployVariable>();
                ResetParentConfig();
                _initialResolvingParent = false;
                return;
            }

            // For example, an empty config project with "dev" selected resolves in "dev"; when
            // both are empty it resolves in "default".
            var resolveProject = !string.IsNullOrWhiteSpace(authored.Project)
                ? authored.Project
                : !string.IsNullOrWhiteSpace(SelectedProject)
                    ? SelectedProject
                    : "default";

            // Reuses the cached parent only when both the parent reference and the project it was
            // resolved in are unchanged. A different project can yield a different parent, so a
            // project change always forces a fresh resolve. If breeding fails, the authored config
            // is shown unbred, as after a fresh resolve.
            if (authored.Parent == LastParent && LastResolveProject == resolveProject && ParentConfig is not null)
            {
                CatletBreeding.Breed(ParentConfig, authored)
                    .Match(config => Config = config, _ => Config = authored);
                _initialResolvingParent = false;
                await ResolveDeployVariables(authored);
                return;
            }

            var validatedParent = GeneSetIdentifier.NewValidation(authored.Parent);
            if (validatedParent.IsFail)
            {
                ResetParentConfig();
                Config = authored;
                DeployVariables = System.Array.Empty<DeployVariable>();
                _initialResolvingParent = false;
                return;
            }

            // Parent resolution needs a project to exist, so the authored config is shown with an
            // explanatory error instead.
            if (AvailableProjects == null || AvailableProjects.Count == 0)
            {
                ParentResolveError = "No projects available. Please create a project first to resolve parent configurations.";
                Config = authored;
                DeployVariables = System.Array.Empty<DeployVariable>();
                _initialResolvingParent = false;
                return;
            }

            _initialResolvingParent = true;
            // If no parent config comes back, the authored config is shown and the earlier
            // ParentConfig is left as it was.
            var parentConfig = await ResolveParentConfigAsync(authored.Parent, resolveProject);

            if (parentConfig is null)
            {
                Config = authored;
                DeployVariables = System.Array.Empty<DeployVariable>();
                return;
            }

            ParentConfig = parentConfig;
            CatletBreeding.Breed(parentConfig, authored)
                .Match(config => Config = config, _ => Config = authored);

            // Variables are resolved from the authored config, not from the bred one.
            await ResolveDeployVariables(authored);

        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "could not parse catlet config");
        }
        finally
        {
            // Cleared on every exit, including failures, so the view does not stay in its
            // resolving state.
            _initialResolvingParent = false;
        }
    }

    /// <summary>
    /// Clearing the parent and project keys forces the next parse with a parent to resolve it
    /// again.
    /// </summary>
    private void ResetParentConfig()
    {
        ParentConfig = null;
        LastParent = null;
        LastResolveProject = null;
    }


    public override string PageName => "new-catlet";

    /// <summary>
    /// The snapshot the view receives; InitialCatlet and Catlet carry InitialSource and
    /// CatletSource.
    /// </summary>
    private record ViewData(
        string? InitialCatlet,
        string? Catlet,
        CatletConfig? Config,
        CatletConfig? ParentConfig,
        bool LocalConnection,
        bool ResolvingConfig,
        string? ParentResolveError,
        GetSearchKeysResponse? SearchApiKeys,
        bool HasCreatedCatlets,
        List<ProjectInfo>? AvailableProjects,
        string? SelectedProject,
        List<EnvironmentOptionInfo>? AvailableEnvironments,
        List<string>? AvailableDatastores,
        DeployVariable[]? DeployVariables,
        string? SubmitState,
        string? DeployedCatletName,
        string? SubmitError,
        bool ApiSupportsSpecs,
        bool IsEditingSpecification,
        string[] SelectedArchitectures,
        string[] AvailableArchitectures);

    /// <summary>
    /// Submit state values shared with the view as strings.
    /// </summary>
    private static class SubmitStates
    {
        public const string Idle = "idle";
        public const string Busy = "busy";
        public const string Deploying = "deploying";
        public const string DeploySucceeded = "deploy_succeeded";
        public const string DeployFailed = "deploy_failed";
    }
}
