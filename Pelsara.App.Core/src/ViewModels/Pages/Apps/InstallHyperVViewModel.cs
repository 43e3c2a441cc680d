/*
 * Runs a Hyper-V installation and keeps its progress in InstallationState for the page. The first
 * GetViewData call starts RunInstall. RunInstall restarts the app elevated when the user is not an
 * admin, and skips the work when a restart is already pending. Otherwise it switches installation
 * mode on, runs a PowerShell script that enables the Hyper-V features, and moves the state to
 * Restart, Complete or None. NextPage is read from a RestartState on activation and passed on to
 * later restarts, so the page to continue to can survive an elevated or full restart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Apps;

public class InstallHyperVViewModel : InstallationViewModel
{
    private readonly UserInfo _userInfo;
    private readonly StartupAppState startupAppState;
    private readonly ISystemInfoService _systemInfoService;
    /// <summary>
    /// Set in the constructor and cleared by the first GetViewData call, so view-data requests
    /// start the install at most once per instance; the run-installation command can still start it
    /// again.
    /// </summary>
    private bool _startInstallation;

    public InstallHyperVViewModel(
        UserInfo userInfo,
        IMessenger messenger,
        ISystemInfoService systemInfoService,
        StartupAppState startupAppState,
        IProductInfoService productInfoService,
        ILogger log,
        ISettings settings,
        IProductInstallationService installationService) : base(messenger, systemInfoService
    , productInfoService, settings, installationService, log)
    {
        _userInfo = userInfo;
        this.startupAppState = startupAppState;
        _systemInfoService = systemInfoService;
        _startInstallation = true;
    }

    public override string PageName => "install-hyperv";
    public override string HeaderTitle => "Install Hyper-V";


    public string? NextPage { get; set; }

    protected override void OnActivated()
    {
        base.OnActivated();
        Logger.LogDebug("Running Hyper-V installation");

        // A RestartState from before a restart supplies the page to continue to; when none is
        // found, NextPage keeps its current value.
        var state = startupAppState.Consume<RestartState>();
        if (state != null)
            NextPage = state.NextPage;
        if(NextPage is not null)
            Logger.LogDebug("Next page is {NextPage}",NextPage);
    }

    public override object GetViewData()
    {
        if (_startInstallation)
        {
            // RunInstall is async void, so this returns at its first await and the view data shows
            // whatever state exists at that moment.
            RunInstall();
            _startInstallation = false;
        }

        return new ViewState
        {
            InstallationState = InstallationState
        };
    }

    /// <summary>
    /// Exceptions that escape the inner handling reach the outer catch and go to OnError, because
    /// an async void method has no task to carry them.
    /// </summary>
    private async void RunInstall()
    {
        try
        {

            // we need admin rights for installation, so restart elevated if needed.
            if (!_userInfo.IsAdmin)
            {
                // The current NextPage travels in the RestartState so the elevated instance can
                // pick it up in OnActivated.
                RestartElevated(state: new RestartState{NextPage = NextPage});
                return;
            }

            // No script runs while a reboot is still outstanding; installation mode is never
            // switched on in this case.
            if (_systemInfoService.PendingRestart)
                return;

            Messenger.Send(new InstallationModeMessage(true));

            try
            {
                Logger.LogDebug("Refreshing Hyper-V installation state");
                // Passing false lets a pending restart reported by the refreshed system info still
                // keep the step from being set to Complete.
                await RefreshInstallationState(false);

                Logger.LogDebug("Running hyper-v installation script");

                // On systems with Get-WindowsFeature, the script installs Hyper-V-PowerShell and
                // then Hyper-V. Elsewhere it enables Microsoft-Hyper-V on its own, then queries
                // again and enables each remaining Microsoft-Hyper-V* feature. The script returns
                // whether any of these steps needs a restart.
                var restartRequired = await RunInstallationScript(@"$needsRestart = $false

$ErrorActionPreference = ""Stop""

Function Test-CommandExist {
[CmdletBinding()]
    [OutputType([System.Boolean])]
    param(
        [Parameter(Mandatory = $true)]
        [string] $command
    )

    $oldPreference = $ErrorActionPreference
    $ErrorActionPreference = ""stop""

    try {
        if(Get-Command $command){
            $true
        }
    } catch {
        $false
    } finally {
        $ErrorActionPreference=$oldPreference
    }

}

if((Test-CommandExist ""Get-WindowsFeature"")){

    $HyperVPSFeature = Get-WindowsFeature -Name 'Hyper-V-PowerShell'
    $RestartRequired = $false
	if($HyperVPSFeature.Installed -eq $false){
		Write-Warning ""Hyper-V PowerShell is not installed. Installing feature...""
        $result = $HyperVPSFeature | Install-WindowsFeature
        $RestartRequired = $result.RestartNeeded
	}

    if($RestartRequired){
        $needsRestart = $true
	}

	$HyperVFeature = Get-WindowsFeature -Name 'Hyper-V'
	if($HyperVFeature.Installed -eq $false){
		Write-Warning ""Hyper-V is not installed. Installing feature...""
        $result = $HyperVFeature | Install-WindowsFeature
        $RestartRequired = $result.RestartNeeded
	}

    if($RestartRequired){
        $needsRestart = $true
	}
    
} else{
    $MissingHyperVFeatures = Get-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V* -Online `
                | Where-Object { $_.State -ne ""Enabled"" }

    # Check if Hyper-V is enabled
    if($MissingHyperVFeatures) {
        
        $missingHypervisorFeature = $MissingHyperVFeatures | Where-Object { 
            # check if Hyper-V core feature is missing
            # this is a special case as it cannot be installed in same command as other Hyper-V features
            $_.FeatureName -eq ""Microsoft-Hyper-V"" }
        
        if($missingHypervisorFeature){

            Write-Warning ""Installing Hyper-V feature. This may take a moment.""

            Enable-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V -All -Online `
                -NoRestart -OutVariable results | Out-Null 

            if ($results.RestartNeeded -eq $true) {
                $needsRestart = $true
            }
        }

        # install all other Hyper-V features
        $MissingHyperVFeatures = Get-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V* -Online `
                | Where-Object { $_.State -ne ""Enabled"" }

        $MissingHyperVFeatures | ForEach-Object { 
            Write-Warning ""Enabling Hyper-V feature: $($_.DisplayName)""
            Enable-WindowsOptionalFeature -FeatureName $_.FeatureName -All -Online `
            -NoRestart -OutVariable results | Out-Null 

            if ($results.RestartNeeded -eq $true) {
                # this is used, linter issue
                $needsRestart = $true
            }
        }
    }

}


return $needsRestart", new Dictionary<string, object>(), false);

                if (restartRequired)
                {
                    // Marking the restart as pending makes any later RunInstall call return early
                    // at the PendingRestart check.
                    _systemInfoService.PendingRestart = true;
                    var systemInfoAfterInstall = await _systemInfoService.GetCachedSystemInfo(CancellationToken);

                    if (systemInfoAfterInstall.VcRuntimeVersion < MinVcRuntimeVersion)
                    {
                        await InstallVcRuntime(NextPage);
                    }

                    // InstallationState is non-null here, because the refresh before the script
                    // creates it when it is missing.
                    InstallationState = InstallationState?.SetStep(InstallationStep.Restart);
                }

                // When restartRequired is true, the refresh only updates system info and leaves
                // the Restart step in place.
                await RefreshInstallationState(restartRequired);

                // A step ordered before Restart is settled to Complete, or to None when the state
                // already holds an error.
                if (InstallationState?.Step < InstallationStep.Restart)
                    InstallationState = InstallationState.SetStep(InstallationState.HasError
                        ? InstallationStep.None
                        : InstallationStep.Complete);

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error running Hyper-V installation");
                // An error already recorded in the state is not repeated, so one failure shows
                // only one error message.
                if (InstallationState?.HasError != true)
                {
                    // A failure before any state was created still gets one to show the error in.
                    InstallationState ??= new InstallationState(InstallationStep.None, [], 0.0);
                    InstallationState = InstallationState?.AddMessage(ex.Message,
                        InstallationMessageType.Error);
                    InstallationState = InstallationState?.SetStep(InstallationStep.None);
                }
            }
            finally
            {
                Logger.LogDebug("Leaving installation mode");
                // This finally belongs to the inner try, so installation mode is switched off only
                // after it was switched on above.
                Messenger.Send(new InstallationModeMessage(false));
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
        }

    }

    public override void HandleCommand(string command, string? data)
    {
        Logger.LogDebug("Handling command {command}", command);

        switch (command)
        {
            case "restart-computer":
                // The restart-computer command saves NextPage only when it has text, and then
                // falls through to base handling.
                if (!string.IsNullOrWhiteSpace(NextPage))
                {
                    PrepareRestartAppState(NextPage);
                }

                break;

            case "run-installation":
                // run-installation is handled fully here and does not reach base.HandleCommand.
                RunInstall();
                return;
        }

        base.HandleCommand(command, data);
    }


    private async Task RefreshInstallationState(bool restartPending)
    {
        // Invoke with an async lambda returns the lambda's task, which is awaited here. The system
        // info update starts on the UI thread at Background priority.
        var systemInfo = await Application.Current.Dispatcher.Invoke(
            async () => await _systemInfoService.UpdateSystemInformation(CancellationToken),
            DispatcherPriority.Background);

        InstallationState ??= new InstallationState(InstallationStep.None, [], 0.0);

        // With a restart pending, the step is left unchanged, even if both features already report
        // as installed.
        if (restartPending || systemInfo.HasPendingRestart)
            return;

        // Complete is set only when both Hyper-V and its PowerShell module are installed.
        if(systemInfo is {HyperVInstalled: true, HyperVPowerShellInstalled: true})
            InstallationState = InstallationState.SetStep(InstallationStep.Complete);
    }


    /// <summary>
    /// Snapshot returned by GetViewData, holding only the current installation state.
    /// </summary>
    private class ViewState
    {
        public required InstallationState InstallationState { get; set; }
    }


    /// <summary>
    /// Stored across a restart so the next activation knows which page to continue to.
    /// </summary>
    private class RestartState
    {
        public string? NextPage { get; init; }

    }
}
