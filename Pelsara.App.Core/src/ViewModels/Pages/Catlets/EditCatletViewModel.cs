/*
 * Drives the edit page for an existing catlet: it fetches the catlet's current config, turns it
 * into editable YAML without its fixed identity fields, and reparses the edited text so the page
 * can show a config bred from the catlet's parent. HandleCommand receives editor messages, and
 * UpdateCatlet sends the edited config to the deployment service and then navigates back to the
 * catlets list. ParseAndResolve loads InitialConfig on its first successful run, and every later
 * parse copies the identity fields from it. Setting Catlet starts that first load through the
 * generated change hook.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Azure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Yaml;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public partial class EditCatletViewModel : CatletConfigViewModelBase
{
    private ICatletDeploymentService _deploymentService;

    [ObservableProperty]
    private string _catletSource;

    [ObservableProperty]
    private string _initialSource;

    [ObservableProperty]
    private CatletConfig? _config;


    [ObservableProperty]
    private CatletConfig? _initialConfig;

    [ObservableProperty]
    private Catlet? _catlet;

    [ObservableProperty]
    private bool _resolvingConfig;


    /// <summary>
    /// Both flags are set only while ParseAndResolve runs. Together with the base class
    /// ResolvingParent, they decide whether ResolvingConfig stays true in its finally block.
    /// </summary>
    private bool _initialResolvingParent;
    private bool _loadingInitialConfig;

    /// <summary>
    /// Appended after the serialized YAML to form InitialSource; as YAML comment lines, it does not
    /// change what the text deserializes to.
    /// </summary>
    private const string CatletSourceFooter =
        "\r\n# When editing an existing catlet, not all settings can be changed.\r\n" +
        "# For example, the fodder configuration will only be processed on the first boot.\r\n" +
        "# So you should only use edit to change common settings like disk size or memory.\r\n" +
        "#\r\n" +
        "# Use IntelliSense (Ctrl-Space) to see all available settings.\r\n" +
        "\r\n" +
        "# Tip: Pelsara is designed to make it easy to rebuild catlets\r\n" +
        "# quickly. So you should consider configuring everything in the initial catlet config,\r\n" +
        "# then test, tweak, and repeat until it works.\r\n" +
        "\r\n";

    public EditCatletViewModel(IMessenger messenger,
        ILogger log, IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        ICatletDeploymentService deploymentService) 
        : base(messenger, log, environment, configurationReader)
    {
        _deploymentService = deploymentService;
        _catletSource = "";
        _initialSource = "";
    }

    /// <summary>
    /// Extends the base list of view state property names with this page's sources, config and
    /// resolve status.
    /// </summary>
    protected override string[] GetViewStateProperties()
    {
        return
        [
            ..base.GetViewStateProperties(),
            nameof(InitialSource),
            nameof(CatletSource),
            nameof(Config),
            nameof(ParentResolveError),
            nameof(ResolvingConfig),
        ];
    }

    public override object GetViewData()
    {
        return new ViewData(
            InitialSource,
            CatletSource,
            Config,
            InitialConfig,
            ParentResolveError,
            ResolvingConfig);
    }

    /// <summary>
    /// Refreshes the owning catlets page before base deactivation, but only when the parent is a
    /// CatletsViewModel, so the list reflects any update.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (Parent is CatletsViewModel catletsVm)
        {
            catletsVm.RefreshAll();
        }

        base.OnDeactivated();
    }

    /// <summary>
    /// update_catletconfig replaces the editor text and starts a parse without awaiting it, and a
    /// null payload is ignored. update_catlet starts an update, also not awaited, and unknown
    /// commands go to the base class.
    /// </summary>
    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "update_catletconfig":
                if (data is null)
                    return;
                CatletSource = data;
                _ = ParseAndResolve();
                break;
            case "content_set":
                Messenger.Send(new PageStateChanged());
                break;
            case "update_catlet":
                _ = UpdateCatlet();
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    public override string PageName => "edit-catlet";

    public override string HeaderTitle => "Edit Catlet";

    /// <summary>
    /// Parses first so Config, InitialConfig and Catlet reflect the latest state, then returns
    /// silently if any of them is missing. The text is deserialized again rather than reusing
    /// Config, so the update carries the user's own settings without parent-bred values, and a
    /// parse error here reaches OnError.
    /// </summary>
    private async Task UpdateCatlet()
    {
        try
        {
            await ParseAndResolve();

            if (Config is null ||
                InitialConfig is null ||
                Catlet is null)
                return;


            var updateConfig = CatletConfigYamlSerializer.Deserialize(CatletSource);
            // ensure that we use same values as in the initial configuration
            updateConfig.Store = InitialConfig.Store;
            updateConfig.Project = InitialConfig.Project;
            updateConfig.Name = InitialConfig.Name;
            updateConfig.Parent = InitialConfig.Parent;
            updateConfig.Environment = InitialConfig.Environment;
            updateConfig.Location = InitialConfig.Location;

            // Navigation back to the catlets list happens only if this call completes without
            // throwing.
            await _deploymentService.UpdateCatlet(Catlet.Id, updateConfig, CancellationToken);


            Messenger.Send(new GotoPathMessage(["catlets"], null));

        }
        catch(Exception e)
        {
            OnError(e);
        }
    }



    /// <summary>
    /// On its first run it loads and prepares the initial text. It then parses CatletSource, pins
    /// the identity fields to InitialConfig and, when a parent is set, breeds the result with the
    /// resolved parent config to set Config.
    /// </summary>
    private async Task ParseAndResolve()
    {
        try
        {
            // A failed load leaves InitialConfig null, so the next call tries the load again.
            if (InitialConfig == null)
            {
                _loadingInitialConfig = true;
                ResolvingConfig = true;

                InitialConfig = await GetCurrentConfig();

                if (InitialConfig == null)
                    throw new IOException("Sorry, the retrieval of the current catlet configuration failed. " +
                                          "Please try again later.");

                // The stripped clone leaves only settings the editor may change in the YAML, while
                // InitialConfig keeps the identity values copied into every later parse.
                var clonedConfig = InitialConfig.Clone();
                clonedConfig.Store = null;
                clonedConfig.Project = null;
                clonedConfig.Name = null;
                clonedConfig.Parent = null;
                clonedConfig.Environment = null;
                clonedConfig.Location = null;
                clonedConfig.Fodder = null;
                clonedConfig.Variables = null;

                //the default config supports 512 minimum, 1TB maximum memory. We need to reset this to null.
                if (clonedConfig.Memory != null)
                {
                    // For example, Minimum 512, Startup 2048 and Maximum 1048576 become Minimum
                    // null, Startup 2048 and Maximum null, so the section stays with only Startup.
                    if (clonedConfig.Memory.Minimum == 512)
                        clonedConfig.Memory.Minimum = null;
                    if (clonedConfig.Memory.Maximum == 1048576) // 1TB
                        clonedConfig.Memory.Maximum = null;

                    // if no memory values remain, the memory section is removed
                    if (!clonedConfig.Memory.Minimum.HasValue && !clonedConfig.Memory.Maximum.HasValue &&
                        !clonedConfig.Memory.Startup.HasValue)
                        clonedConfig.Memory = null;
                }


                InitialSource = CatletConfigYamlSerializer.Serialize(clonedConfig)
                                + CatletSourceFooter;
                // Starts the editor text equal to InitialSource, so the parse below works on the
                // prepared YAML.
                CatletSource = InitialSource;
            }

            var catletConfig = CatletConfigYamlSerializer.Deserialize(CatletSource);

            // When deserialization gives null, Config keeps its previous value.
            if (catletConfig == null)
                return;

            // Identity fields always come from InitialConfig, so edits to store, project, parent,
            // environment, location or name in the text have no effect.
            catletConfig.Store = InitialConfig.Store;
            catletConfig.Project = InitialConfig.Project;
            catletConfig.Parent = InitialConfig.Parent;
            catletConfig.Environment = InitialConfig.Environment;
            catletConfig.Location = InitialConfig.Location;
            catletConfig.Name = InitialConfig.Name;

            // not supported in edit catlet dialog
            catletConfig.Fodder = null;
            catletConfig.Variables = null;

            // if no parent is set, we don't need to resolve the parent
            if (catletConfig.Parent == null)
            {
                Config = catletConfig;
                return;
            }

            _initialResolvingParent = true;
            ResolvingConfig = true;

            // When the initial config has no project, the parent is resolved in the "default"
            // project.
            ParentConfig = await ResolveParentConfigAsync(catletConfig.Parent, catletConfig.Project ?? "default");

            // if parent can't be resolved, we use current configuration unchanged
            // and still allow editing
            if (ParentConfig == null)
            {
                Config = catletConfig;
                return;
            }

            // cpu can't be edited, so we use the parent config
            if (catletConfig.Cpu == null)
                catletConfig.Cpu = ParentConfig.Cpu?.Clone();

            // On success Config takes the bred result; if breeding fails, it takes the unbred
            // edited config, so the page still shows a config.
            CatletBreeding.Breed(ParentConfig, catletConfig)
                .Match(config => Config = config,
                    _ => Config = catletConfig);
        }
        catch (Exception e)
        {
            // A failure while the current configuration is loaded, such as the retry message
            // above, is reported; after that, a parse error of the editor text is only logged and
            // UpdateCatlet reports it when it parses the text again.
            if (_loadingInitialConfig)
                OnError(e);
            else
                Logger.LogDebug(e, "Failed to resolve parent");
        }
        finally
        {
            // Clearing both local flags first means ResolvingConfig stays true only while the base
            // class still reports ResolvingParent.
            _initialResolvingParent = false;
            _loadingInitialConfig = false;

            ResolvingConfig =
                ResolvingParent ||
                _initialResolvingParent ||
                _loadingInitialConfig;
        }
    }


    /// <summary>
    /// Returns null when no client factory exists or no catlet is set. The configuration arrives as
    /// JSON and is deserialized here, and a request failure throws, which ParseAndResolve reports
    /// as a load error.
    /// </summary>
    private async Task<CatletConfig?> GetCurrentConfig()
    {
        var clientFactory = GetClientsFactory();

        if (clientFactory is null || Catlet is null)
            return null;

        var client = clientFactory.CreateCatletsClient();

        var response = await client.GetConfigAsync(Catlet.Id, CancellationToken);

        return CatletConfigJsonSerializer.Deserialize(response.Value.Configuration);
    }

    /// <summary>
    /// Every new Catlet value starts a parse without awaiting it.
    /// </summary>
    partial void OnCatletChanged(Catlet? value) => _ = ParseAndResolve();

    /// <summary>
    /// InitialCatlet and Catlet hold the initial and current YAML texts, in the order GetViewData
    /// passes them.
    /// </summary>
    private record ViewData(
        string InitialCatlet,
        string Catlet,
        CatletConfig? Config, 
        CatletConfig? InitialConfig,
        string? ParentResolveError,
        bool ResolvingConfig);
}
