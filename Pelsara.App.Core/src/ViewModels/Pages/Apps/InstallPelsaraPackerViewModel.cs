/*
 * Installs the packer product once, the first time its page asks for view data, and reports the
 * product and installation state back to the view. GetViewData starts RunInstall on its first
 * call, guarded by a flag the constructor sets. The install runs as fire-and-forget work.
 * RunInstall enters installation mode over the messenger, refreshes state and runs the packer
 * script. On success it adds the packer bin folder to the user PATH, then refreshes again and
 * leaves installation mode. RefreshInstallationState reloads system and product info and can move
 * the step to Restart or Complete.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Pelsara.ClientRuntime.Configuration;
using LanguageExt;
using Microsoft.Extensions.Logging;
using static LanguageExt.Prelude;

namespace Pelsara.App.ViewModels.Pages.Apps;

public partial class InstallPelsaraPackerViewModel : InstallationViewModel
{
    private readonly ISystemInfoService _systemInfoService;
    /// <summary>
    /// True until the first GetViewData call, so each instance starts the install at most once.
    /// </summary>
    private bool _startInstallation;

    [ObservableProperty]
    private ProductState _product;
    private readonly IProductInfoService _productInfoService;

    public InstallPelsaraPackerViewModel(IMessenger messenger, 
        ISystemInfoService systemInfoService,
        IProductInfoService productInfoService, ILogger log, ISettings settings,
        IProductInstallationService installationService) : base(messenger, systemInfoService, productInfoService,
        settings, installationService, log)
    {
        _systemInfoService = systemInfoService;
        _startInstallation = true;
        _productInfoService = productInfoService;
    }

    public override string PageName => "install-pelsara-packer";
    public override string HeaderTitle => "pelsara-packer";

    protected override string[] GetViewStateProperties() => [.. base.GetViewStateProperties(), nameof(Product)];

    public override object GetViewData()
    {
        // RunInstall is async void, so it returns at its first incomplete await and the flag is
        // cleared while the install is still running. Later calls return snapshots of intermediate
        // state.
        if (_startInstallation)
        {
            RunInstall();
            _startInstallation = false;
        }

        return new ViewState
        {
            Product = Product,
            InstallationState = InstallationState,
        };
    }

    /// <summary>
    /// As async void, no caller can observe its exceptions. The outer catch sends anything that
    /// escapes, including from the finally block, to OnError.
    /// </summary>
    private async void RunInstall()
    {
        try
        {
            try
            {
                Messenger.Send(new InstallationModeMessage(true));
                await RefreshInstallationState();
                await RunProductInstallation("packer", InstallationScripts.PackerScript, false);

                if (InstallationState is { HasError: false })
                {
                    var packerBinPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "pelsara", "packer", "bin");

                    var path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
                    // Contains is a substring test, so any PATH text containing the folder counts
                    // as present. A null or empty PATH becomes just the folder. Otherwise the
                    // folder is appended after a semicolon, e.g. "C:\tools" becomes
                    // "C:\tools;<LocalAppData>\pelsara\packer\bin".
                    if (path == null || !path.Contains(packerBinPath))
                    {
                        path = string.IsNullOrEmpty(path) ? packerBinPath : $"{path};{packerBinPath}";
                        Environment.SetEnvironmentVariable("PATH", path, EnvironmentVariableTarget.User);
                    }
                }

                await RefreshInstallationState();

                // Any step short of Complete is reset to None after the second refresh. With a
                // null state the lifted comparison is false and nothing changes.
                if (InstallationState?.Step < InstallationStep.Complete)
                    InstallationState = InstallationState.SetStep(InstallationStep.None);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error running pelsara-packer installation");

                // The exception message is recorded only when no error is already present, so an
                // error reported by the installation is not duplicated.
                if (InstallationState?.HasError != true)
                {
                    InstallationState = InstallationState?.AddMessage(ex.Message, InstallationMessageType.Error);
                    InstallationState = InstallationState?.SetStep(InstallationStep.None);
                }
            }
            finally
            {
                Logger.LogDebug("Leaving installation mode");
                Messenger.Send(new InstallationModeMessage(false));
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private async ValueTask RefreshInstallationState()
    {
        var info = await _systemInfoService.UpdateSystemInformation(CancellationToken);

        var productStates = await _productInfoService.UpdateInstallState(localState: true, CancellationToken);
        // This is null when no product is named "pelsara-packer".
        Product = productStates.FirstOrDefault(p => p.Name == "pelsara-packer");

        foreach (var prod in productStates)
        {
            Logger.LogDebug("Installed Product: {@product}", prod);
        }

        foreach (var installedApp in info.InstalledApps)
        {
            Logger.LogDebug("Installed App: {installedApp}", installedApp);
        }

        // A pending restart takes precedence: the method returns before checking whether the
        // packer is installed.
        if (info.HasPendingRestart)
        {
            InstallationState = InstallationState?.SetStep(InstallationStep.Restart);
            return;
        }

        // The step becomes Complete only when the installed apps list the exact product name.
        // Otherwise the step is left unchanged.
        if (info.InstalledApps.Contains("pelsara-packer"))
        {
            Logger.LogDebug("Pelsara-packer installation found.");
            InstallationState = InstallationState?.SetStep(InstallationStep.Complete);
            return;
        }

        Logger.LogDebug("No pelsara-packer installation found");
    }

    // ReSharper disable once UnusedType.Local
    private class ViewState
    {
        public required ProductState Product { get; set; }
        public required InstallationState InstallationState { get; set; }
    }
}
