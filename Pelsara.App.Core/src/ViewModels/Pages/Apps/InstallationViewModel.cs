/*
 * Base view model for installation pages that moves an InstallationState through steps such as
 * Prepare, Install and Restart while it updates the VC Runtime, downloads and installs a product,
 * or runs an install script through the injected services. Each change replaces the whole state by
 * assigning the result of SetStep or AddMessage, and the services' progress callbacks assign their
 * states back the same way. Download and script runs share one cancellation source, which is
 * cancelled when the page is deactivated and disposed with the view model. A needed reboot is
 * recorded in the system info service's PendingRestart flag, and a start page can be saved in
 * settings or sent with an elevation request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Pelsara.App.Dependencies;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Apps;

public abstract partial class InstallationViewModel(
    IMessenger messenger, ISystemInfoService systemInfoService,
    IProductInfoService productInfoService,
    ISettings settings, IProductInstallationService installationService,
    ILogger log) : PageViewModel(messenger, log)
{
    private readonly IProductInfoService _productInfoService = productInfoService;
    private readonly IProductInstallationService _installationService = installationService;
    private readonly ISettings _settings = settings;
    private readonly ISystemInfoService _systemInfoService = systemInfoService;
    /// <summary>
    /// Source-generated observable property; it is also listed in the view state properties below.
    /// </summary>
    [ObservableProperty] private InstallationState? _installationState;

    /// <summary>
    /// Its token goes to every download and script run, so deactivating the page stops whichever is
    /// running.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();


    /// <summary>
    /// Minimum VC Runtime version, 14.42.34433.0, made available to derived pages.
    /// </summary>
    protected readonly Version MinVcRuntimeVersion = new(14, 42, 34433, 0);


    protected override string[] GetViewStateProperties()
    {
        // Appends InstallationState to the base property list so installation progress is kept
        // with the page's view state.
        return [..base.GetViewStateProperties(), nameof(InstallationState)];
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        // Cancels any download or install script still running once the page is left.
        _cancellationTokenSource.Cancel();
    }

    public override void HandleCommand(string command, string? data)
    {
        // Only the restart-computer command is handled; every other command is ignored.
        if (command != "restart-computer")
            return;
        try
        {
            // Runs shutdown.exe with /r /t 0, which reboots at once without a countdown; a failure
            // to start the process goes to OnError.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0") { CreateNoWindow = true });
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    protected void PrepareRestartAppState(string pageName)
    {
        // For pageName "runtime" the stored path becomes "apps/runtime".
        var state = new StartupAppState
        {
            Path = $"apps/{pageName}"
        };

        // The state is serialized to UTF-8 JSON and Base64-encoded into one string, and Save
        // persists it so it can be read after the reboot.
        var base64State = Convert.ToBase64String(
            JsonSerializer.SerializeToUtf8Bytes(state));

        _settings.AppState = base64State;
        _settings.Save();
    }

    protected async Task InstallVcRuntime(string nextPageName)
    {
        // A new state starts at Prepare with no messages and zero progress; an existing state
        // keeps its step and messages.
        if (InstallationState == null)
        {
            InstallationState = new InstallationState(
            InstallationStep.Prepare, [], 0.0);

            InstallationState =
                InstallationState?.SetStep(InstallationStep.Prepare);
        }

        InstallationState = InstallationState?.AddMessage(
            $"Updating VC Runtime...", InstallationMessageType.Progress);

        // The switch below maps the installer's exit code to the messages shown and to whether a
        // restart is requested.
        var exitCode = await DependencyInstaller.InstallVcRuntime();
        switch (exitCode)
        {
            // Update not required
            case 1638:
                InstallationState = InstallationState?.AddMessage(
                    $"A newer version of VC Runtime is already installed.",
                    InstallationMessageType.Progress);
                break;
            //success
            case 0:
                InstallationState = InstallationState?.AddMessage(
                    $"VC Runtime was updated.",
                    InstallationMessageType.Progress);
                break;
            // restart required
            case 3010:
            {
                // Only the first restart request adds the message, sets the Restart step and
                // stores the next page; when a restart is already pending nothing is added.
                if (!_systemInfoService.PendingRestart)
                {
                    InstallationState = InstallationState?.AddMessage(
                        "Update of VC Runtime requires a restart of the computer.",
                        InstallationMessageType.Progress);
                    InstallationState =
                        InstallationState?.SetStep(InstallationStep.Restart);
                    _systemInfoService.PendingRestart = true;
                    // A blank page name skips saving the start state.
                    if (!string.IsNullOrWhiteSpace(nextPageName))
                    {
                        PrepareRestartAppState(nextPageName);
                    }
                }

                break;
            }
            // Failure is not fatal here: both messages use the Progress type, not Error, so the
            // caller carries on with the installation.
            default:
                InstallationState = InstallationState?.AddMessage(
                    $"VC Runtime installation failed with Exit Code {exitCode}.",
                    InstallationMessageType.Progress);
            InstallationState = InstallationState?.AddMessage(
                $"As VC Runtime update is optional, installation will continue.",
                InstallationMessageType.Progress);
                break;
        }


    }


    protected async Task RunProductInstallation(
        string component, string script, bool updateWithRestart)
    {

        try
        {
            Logger.LogInformation("Running {component} installation",
                component);

            // Sent before any state changes for this run.
            Messenger.Send(new InstallationModeMessage(true, false));

            // Reuses an existing state so messages from earlier steps, such as the VC Runtime
            // update, stay visible; a new state is created only when none exists.
            InstallationState ??= new InstallationState(
                InstallationStep.None, [], 0.0);
            InstallationState =
                InstallationState.SetStep(InstallationStep.Prepare);

            Messenger.Send(new PageStateChanged());

            var product = await _productInfoService.GetProductInfo("pelsara",
                component, cancellationToken: default);

            // A null product and a missing selected version both end here; the exception is caught
            // below and shown as an error message.
            if (string.IsNullOrWhiteSpace(product?.SelectedVersion))
            {
                Logger.LogError("No supported version found for {component}",
                    component);
                throw new Exception("No supported version found.");
            }

            // Only the first file of the selected version is installed.
            var file = product.Versions?[product.SelectedVersion]
                .Files?.FirstOrDefault();
            if (file == null)
            {
                Logger.LogError(
                    "No supported version file version found for {component}",
                    component);
                throw new Exception("No supported version file version found.");
            }

            Logger.LogInformation(
                "Downloading and installing {component} version {version}",
                component, product.SelectedVersion);

            // Each progress state from the service replaces InstallationState and is returned
            // unchanged.
            await _installationService.DownloadAndInstallProduct(file, script,
                InstallationState, state =>
                {
                    InstallationState = state;
                    return state;
                }, _cancellationTokenSource.Token);

            if (updateWithRestart)
            {
                // Keeps the current step only for a first install (no InstalledVersion) with no
                // restart pending; an upgrade or a pending restart moves to Restart.
                InstallationState = InstallationState.SetStep(
                    product.InstalledVersion == null &&
                    !_systemInfoService.PendingRestart
                        ? InstallationState.Step
                        : InstallationStep.Restart);

                if (InstallationState.Step == InstallationStep.Restart)
                {
                    Logger.LogDebug(
                        "Requesting to restart system after {component} installation",
                        component);
                    _systemInfoService.PendingRestart = true;
                }
            }

        }
        catch (Exception ex)
        {
            // Errors never propagate to the caller; the message is appended as Error and the step
            // stays where it was.
            Logger.LogError(ex, "Error running {component} installation", 
                component);
            InstallationState = InstallationState?.AddMessage(
                ex.Message, InstallationMessageType.Error);
        }
    }

    protected async Task<bool> RunInstallationScript(string script,
        Dictionary<string, object> args,
        bool setRestartState = true)
    {
        try
        {
            Logger.LogInformation("Running installation script");
            Messenger.Send(new InstallationModeMessage(true, false));

            // Creates a state only when none exists; it then goes straight to Install, unlike the
            // product path, which uses Prepare.
            InstallationState ??= new InstallationState(
                InstallationStep.None, [], 0.0);
            InstallationState =
                InstallationState.SetStep(InstallationStep.Install);

            InstallationState = InstallationState.AddMessage(
                "Starting installation...", InstallationMessageType.Progress);
            // Only the first value returned by the script counts for the restart decision.
            dynamic? result = (await _installationService.RunInstallScript(
                InstallationState!, script, args, 
                state =>
                {
                    InstallationState = state;
                    return state;
                },
                _cancellationTokenSource.Token)).FirstOrDefault();

            // A restart is needed when that value is true or a restart was already pending; a null
            // result counts as not true.
            var requireRestart =
                result == true || _systemInfoService.PendingRestart;

            // With setRestartState false the step and the PendingRestart flag are left alone, but
            // the return value still reports the need.
            if (setRestartState)
            {
                InstallationState = InstallationState.SetStep(
                    requireRestart ? InstallationStep.Restart : InstallationState.Step);

                if (InstallationState.Step == InstallationStep.Restart)
                {
                    Logger.LogDebug(
                        "Requesting to restart system after installation script");
                    _systemInfoService.PendingRestart = true;

                }
            }
            else if (requireRestart)
            {
                Logger.LogDebug("Installation script requires restart. Restart state was requested to be not set");
            }


            return requireRestart;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,"Error running installation script");
            InstallationState = InstallationState?.AddMessage(
                ex.Message, InstallationMessageType.Error);
        }

        // Reached only after an exception, so a failed script reports that no restart is needed.
        return false;
    }

    public override void OnDispose()
    {
        base.OnDispose();
        // Disposed after the base cleanup; the source is never used again after this.
        _cancellationTokenSource.Dispose();
    }


    protected void RestartElevated(string? targetPath = null, object? state = null)
    {
        // An optional page state is turned into a JsonElement; a null state stays null.
        JsonElement? stateElement = state != null
            ? JsonSerializer.SerializeToElement(state) : null;

        // With no targetPath given, the page's own Path is sent, so the elevated app reopens on
        // this page.
        Messenger.Send(new ApplicationMessage()
        {
            Type = ApplicationMessageType.Elevate,
            Payload = new StartupAppState()
            {
                Path = targetPath ?? Path,
                State = stateElement
            }
        });
    }
}
