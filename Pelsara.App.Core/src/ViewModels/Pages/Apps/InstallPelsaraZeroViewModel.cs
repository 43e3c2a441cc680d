/*
 * Runs and reports the installation of pelsara-zero for one app page. The first call to
 * GetViewData starts RunInstall, which either relaunches the app elevated or installs the VC
 * runtime if needed, then runs the "zero" script. Around that install, RunInstall refreshes
 * system, product and module state to decide the step. While the install runs, the page is held in
 * installation mode through messenger messages. The Product and InstallationState properties are
 * returned to the view as a ViewState snapshot, and commands can re-run the install or open the
 * Hyper-V page.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Pelsara.App.Messages;
using Pelsara.App.Services;

namespace Pelsara.App.ViewModels.Pages.Apps;

public partial class InstallPelsaraZeroViewModel: InstallationViewModel
{
    /// <summary>
    /// IsAdmin decides whether RunInstall relaunches elevated or installs in this process.
    /// </summary>
    private UserInfo _userInfo;
    private IModulesInfoService _modulesInfoService;

    
    [ObservableProperty]
    private ProductState _product;
    
    
    private readonly ISystemInfoService _systemInfoService;
    /// <summary>
    /// True from the constructor and cleared after the first GetViewData, so the automatic install
    /// starts once per instance; later runs come from the "run-installation" command.
    /// </summary>
    private bool _startInstallation;
    private readonly IProductInfoService _productInfoService;

    public InstallPelsaraZeroViewModel(
        UserInfo userInfo,
        IMessenger messenger,
        ISystemInfoService systemInfoService,
        IProductInfoService productInfoService,
        IModulesInfoService modulesInfoService,
        ILogger log,
        ISettings settings,
        IProductInstallationService installationService) : base(messenger, systemInfoService, productInfoService, settings,  
        installationService, log)
    {
        _userInfo = userInfo;
        _modulesInfoService = modulesInfoService;
        _systemInfoService = systemInfoService;
        _startInstallation = true;
        _productInfoService = productInfoService;
        
    }

    public override string PageName => "install-pelsara-zero";
    public override string HeaderTitle => "pelsara-zero";

    /// <summary>
    /// Adds Product to the base list of view-state property names, matching the Product member of
    /// the ViewState snapshot.
    /// </summary>
    protected override string[] GetViewStateProperties()
    {
        return [
            ..base.GetViewStateProperties(),
            nameof(Product),
        ];
    }

    public override object GetViewData()
    {
        // RunInstall is async void, so this returns at its first await and the snapshot below
        // holds the state from before the install finished.
        if (_startInstallation)
        {
            RunInstall();
            _startInstallation = false;
        }
        return new ViewState()
        {
            Product = Product,
            InstallationState = InstallationState
        };
    }

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "install-hyperv":
                Logger.LogDebug("Navigating to install Hyper-V with callback to pelsara-zero");
                // The second argument names this page so the Hyper-V flow has a path back here.
                Messenger.Send(new GotoPathMessage(["apps", "install-hyperv"], "install-pelsara-zero"));
                break;
            case "run-installation":
                RunInstall();
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Callers cannot await this method; exceptions that escape the inner handling, including from
    /// the elevation branch, reach OnError through the outer catch.
    /// </summary>
    private async void RunInstall()
    {
        try
        {
            // When the machine supports pelsara-zero but the process is not elevated, the only path
            // forward is a restart as administrator; nothing is installed in this process.
            if (await PelsaraZeroSupported() && !_userInfo.IsAdmin)
            {
                //restart to elevated mode
                RestartElevated();
            }
            else
            {
                // Supported machines without admin rights were handled above, so a non-admin here
                // means the machine is unsupported; support is read from cached system info.
                if (!_userInfo.IsAdmin || _systemInfoService.PendingRestart || !await PelsaraZeroSupported())
                    return;
                    
                try
                {
                    // The finally below sends the matching exit message, so the early return after
                    // the runtime install also leaves installation mode.
                    Messenger.Send(new InstallationModeMessage(true, false));
                    // A state from an earlier run is kept, along with its messages and step.
                    InstallationState ??= new InstallationState(InstallationStep.Prepare, [], 0.0);

                    var systemInfo = await _systemInfoService.GetCachedSystemInfo(CancellationToken);

                    // If the runtime install leaves a restart pending, the check below stops
                    // before the product script runs.
                    if (systemInfo.VcRuntimeVersion < MinVcRuntimeVersion)
                        await InstallVcRuntime(PageName);

                    if(_systemInfoService.PendingRestart)
                        return;
                    
                    // Refreshing before the install lets an already present pelsara-zero or a
                    // pending restart move the step to Complete or Restart first.
                    await RefreshInstallationState();

                    await RunProductInstallation("zero", InstallationScripts.ZeroScript, true);


                    await RefreshInstallationState();
                    // Steps ordered below Complete are reset to None, so the page does not stay on
                    // an in-progress step when the app was not found.
                    if (InstallationState?.Step < InstallationStep.Complete)
                        InstallationState = InstallationState?.SetStep(InstallationStep.None);

                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error running pelsara-zero installation");

                    // The exception message is added only when no error is recorded yet, so an
                    // error already in the state is not followed by a second one; with a null
                    // state, nothing is recorded.
                    if (!(InstallationState?.HasError ?? false))
                    {
                        InstallationState = InstallationState?.AddMessage(e.Message, InstallationMessageType.Error);
                        InstallationState = InstallationState?.SetStep(InstallationStep.None);
                    }
                }
                finally
                {
                    Logger.LogDebug("Leaving installation mode");
                    Messenger.Send(new InstallationModeMessage(false, false));
                }
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private async ValueTask<bool> PelsaraZeroSupported()
    {
        var systemInfo = await _systemInfoService.GetCachedSystemInfo(CancellationToken);
        // Every condition must hold, and missing system info gives false. Home editions are
        // excluded both by the OS version text and by the IsWindowsHome flag.
        return systemInfo is not null && systemInfo.VirtualizationEnabled
                                      && systemInfo.ProcessorType is "x64"
                                      && systemInfo.HyperVInstalled
                                      && systemInfo.HyperVPowerShellInstalled
                                      && !systemInfo.OsVersion.Contains("home", StringComparison.OrdinalIgnoreCase)
                                      && !systemInfo.IsWindowsHome;
    }
    
    private async ValueTask RefreshInstallationState()
    {
        // Fresh information is fetched here, unlike the cached info used by the support check.
        var info = await _systemInfoService.UpdateSystemInformation(CancellationToken);
            
        var allStates = await _productInfoService.UpdateInstallState(true, CancellationToken);
            
        var allModules = await _modulesInfoService.UpdatePsModulesState(true, CancellationToken);
        // Product becomes null when no state is named "pelsara-zero".
        Product = allStates.FirstOrDefault(p => p.Name == "pelsara-zero");

        foreach (var state in allStates)
        {
            Logger.LogDebug("Installed Product: {@product}", state);
        }
        foreach (var state in allModules)
        {
            Logger.LogDebug("Installed Module: {@product}", state);
        }
        foreach (var installedApp in info.InstalledApps)
        {
            Logger.LogDebug("Installed App: {installedApp}", installedApp);
        }

        // A pending restart takes precedence over reporting Complete, even when pelsara-zero is
        // listed among the installed apps.
        if (info.HasPendingRestart)
        {
            InstallationState = InstallationState?.SetStep(InstallationStep.Restart);
            return;
        }
  
        // Completion is judged from the system's installed app list, not from Product.
        if (info.InstalledApps.Contains("pelsara-zero"))
        {
            Logger.LogDebug("Pelsara-zero installation found.");
            InstallationState = InstallationState?.SetStep(InstallationStep.Complete);
        }
        else
        {
            Logger.LogDebug("No pelsara-zero installation found");
        }
    }
    
    
    /// <summary>
    /// Snapshot returned by GetViewData; both properties must be set on creation.
    /// </summary>
    private class ViewState
    {
        public required ProductState Product { get; set; }
        public required InstallationState InstallationState { get; set; }

    }
    
}
