/*
 * Backs a page that shows two lists of ProductState, one from the product info service and one
 * from the modules info service, each with its own loading flag. On activation, LoadData refreshes
 * both lists at the same time. Each refresh either starts a full update or reads cached state,
 * then polls every 500 ms, for up to one minute, while the service reports an update in progress.
 * SystemStateChanged messages on the product or module topics re-read the cached state, and view
 * commands are mapped to child page names that CreateChildView turns into install view models.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;
using ProductState = Pelsara.App.ViewModels.ViewData.Installations.ProductState;

namespace Pelsara.App.ViewModels.Pages.Apps;

public partial class AppsViewModel : PageViewModel, IRecipient<SystemStateChanged>
{
    private readonly IProductInfoService _productInfoService;
    private readonly IModulesInfoService _modulesInfoService;
    private readonly IApplicationStateService _applicationStateService;
    private readonly IViewModelFactory _vmFactory;

    [ObservableProperty] private bool _loadingProducts;
    [ObservableProperty] private bool _loadingModules;
    [ObservableProperty] private ProductState[] _components;
    [ObservableProperty] private ProductState[] _modules;

    public AppsViewModel(IMessenger messenger,
        IProductInfoService productInfoService,
        IModulesInfoService modulesInfoService,
        IApplicationStateService applicationStateService,
        IViewModelFactory vmFactory, ILogger logger)
        : base(messenger, logger)
    {
        _productInfoService = productInfoService;
        _modulesInfoService = modulesInfoService;
        _applicationStateService = applicationStateService;
        _vmFactory = vmFactory;
        // Both flags start true, so the view shows a loading state until LoadData clears them. On
        // the first activation this also makes each refresh poll at least once, even when it only
        // reads cached state.
        LoadingProducts = true;
        LoadingModules = true;
        // Empty arrays rather than null, so GetViewData has something to serialize before the
        // first load finishes.
        _components = [];
        _modules = [];
    }

    public override string PageName => "apps";

    protected override string[] GetViewStateProperties()
    {
        // Adds the four properties that GetViewData packs into ViewState to the base list.
        return
        [
            .. base.GetViewStateProperties(),
            nameof(LoadingProducts),
            nameof(LoadingModules),
            nameof(Components),
            nameof(Modules)
        ];
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // LoadData is async void, so activation returns before any data arrives, and LoadData's
        // failures go to OnError instead of to this caller.
        LoadData();
    }

    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        // These page names must match the ones HandleCommand passes to NavigateToChildView; any
        // other name throws.
        return page switch
        {
            "install-pelsara-zero" => _vmFactory.CreateViewModel<InstallPelsaraZeroViewModel>(),
            "install-pelsara-packer" => _vmFactory.CreateViewModel<InstallPelsaraPackerViewModel>(),
            "install-hyperv" => CreateInstallHyperV(),
            "install-pelsara-powershell" => _vmFactory.CreateViewModel<InstallPowershellViewModel>(),
            _ => throw new InvalidOperationException($"Unknown page {page}")
        };

        InstallHyperVViewModel CreateInstallHyperV()
        {
            var vm = _vmFactory.CreateViewModel<InstallHyperVViewModel>();
            // The navigation state is used only for the Hyper-V page: a string becomes NextPage,
            // and null or any non-string value is ignored.
            if (state is string nextPage)
            {
                vm.NextPage = nextPage;
            }

            return vm;
        }
    }

    public override object GetViewData()
    {
        return new ViewState
        {
            LoadingComponents = LoadingProducts,
            LoadingModules = LoadingModules,
            Components = Components,
            Modules = Modules
        };
    }

    public override void HandleCommand(string command, string data)
    {
        // Failures during navigation, such as the unknown-page exception from CreateChildView, are
        // logged here and not rethrown.
        try
        {
            switch (command)
            {
                case "repair-hyperv":
                    NavigateToChildView("install-hyperv", null);
                    break;

                case "install-powershell":
                    NavigateToChildView("install-pelsara-powershell", null);
                    break;

                case "install-zero":
                    NavigateToChildView("install-pelsara-zero", null);
                    break;

                case "install-packer":
                    NavigateToChildView("install-pelsara-packer", null);
                    break;

                default:
                    base.HandleCommand(command, data);
                    break;
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Error during command handling");
        }
    }
    
    public void Receive(SystemStateChanged message)
    {
        // Messages on any topic other than product or module state are ignored.
        if (message.Topic is not (TopicNames.ProductState or TopicNames.ModuleState))
            return;

        // The refresh task is discarded, so Receive returns at once; its failures are logged at
        // debug level inside RefreshFromCachedState.
        _ = RefreshFromCachedState();
    }

    private async Task RefreshFromCachedState()
    {
        try
        {
            // The two reads run one after the other, so Components can update before Modules does.
            Components = await _productInfoService.GetCachedInstallState(CancellationToken);
            
            Modules = await _modulesInfoService.GetCachedModulesState(CancellationToken);
            
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Error refreshing apps page from pushed state");
        }
    }

    private async void LoadData()
    {
        try
        {
            Logger.LogDebug("Initializing App Page...");

            // A full update runs only when PelsaraUpdateActivation is true and
            // BackgroundTaskRunning is false; every other combination reads cached state.
            var fullUpdate = _applicationStateService is {PelsaraUpdateActivation: true, BackgroundTaskRunning: false};
            

            async Task UpdateModules()
            {
                Logger.LogDebug("Refreshing modules...");

                if (fullUpdate)
                    LoadingModules = true;


                var modulesStateTask = fullUpdate
                    ? _modulesInfoService.UpdatePsModulesState(true, CancellationToken)
                    : _modulesInfoService.GetCachedModulesState(CancellationToken);

                Modules = await modulesStateTask;


                // If no full update was started, ask the service whether an update is already
                // running, so the page still waits for it to finish.
                if (!LoadingModules) 
                    LoadingModules = await _modulesInfoService.IsUpdatingModules(CancellationToken);

                if (LoadingModules)
                {
                    // Linking the page token with a one-minute timeout stops the polling loop on
                    // whichever fires first; at 500 ms per poll that is about 120 checks.
                    var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    var cts =
                        CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, timeoutCts.Token);
                    try
                    {
                        // Example: with LoadingModules true, the loop waits 500 ms and asks again;
                        // once the answer is false the loop exits, the cached list is re-read, and
                        // the flag is cleared.
                        while (LoadingModules && !cts.IsCancellationRequested)
                        {
                            // The delay waits on the page token only, so page cancellation ends
                            // the wait by throwing, and the exception reaches OnError through the
                            // outer catch.
                            await Task.Delay(500, CancellationToken);

                            LoadingModules = await _modulesInfoService.IsUpdatingModules(CancellationToken);
                        }

                        // A timeout only logs a warning; the cached state is still read and the
                        // flag is still cleared below.
                        if (timeoutCts.IsCancellationRequested)
                            Logger.LogWarning("Timeout waiting for modules");

                        // Re-read after the wait so the list reflects the state once the update
                        // finishes or the wait times out.
                        Modules = await _modulesInfoService.GetCachedModulesState(CancellationToken);

                        LoadingModules = false;
                    }
                    finally
                    {
                        cts.Dispose();
                        timeoutCts.Dispose();
                    }
                }
            }

            // Mirrors UpdateModules for the product list, using the product service's update,
            // cache and in-progress calls.
            async Task UpdateProducts()
            {
                Logger.LogDebug("Refreshing products...");

                if (fullUpdate)
                    LoadingProducts = true;

                var productsStateTask = fullUpdate
                    ? _productInfoService.UpdateInstallState(false, CancellationToken)
                    : _productInfoService.GetCachedInstallState(CancellationToken);

                Components = await productsStateTask;


                if (!LoadingProducts)
                    LoadingProducts = await _productInfoService.IsUpdatingProducts(CancellationToken);

                if (LoadingProducts)
                {
                    var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    var cts =
                        CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, timeoutCts.Token);
                    try
                    {
                        while (LoadingProducts && !cts.IsCancellationRequested)
                        {
                            await Task.Delay(500, CancellationToken);

                            LoadingProducts = await _productInfoService.IsUpdatingProducts(CancellationToken);
                        }

                        if (timeoutCts.IsCancellationRequested)
                            Logger.LogWarning("Timeout waiting for products");

                        Components = await _productInfoService.GetCachedInstallState(CancellationToken);

                        LoadingProducts = false;
                    }
                    finally
                    {
                        cts.Dispose();
                        timeoutCts.Dispose();
                    }
                }
            }

            // Both refreshes run at the same time; if either throws, the exception goes to OnError
            // after both tasks finish.
            await Task.WhenAll(
                UpdateProducts(),
                UpdateModules()
            );
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    /// <summary>
    /// The object GetViewData returns, with the JSON names the view reads; the null-forgiving
    /// initializers rely on GetViewData always assigning both arrays.
    /// </summary>
    public class ViewState
    {
        [JsonPropertyName("loading_components")]
        public bool LoadingComponents { get; set; }
        
        [JsonPropertyName("loading_modules")]
        public bool LoadingModules { get; set; }
        
        [JsonPropertyName("components")]
        public ProductState[] Components { get; set; } = null!;
        
        [JsonPropertyName("modules")]
        public ProductState[] Modules { get; set; } = null!;
    }
}
