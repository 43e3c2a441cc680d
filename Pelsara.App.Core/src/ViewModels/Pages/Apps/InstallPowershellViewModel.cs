/*
 * Installs missing PowerShell modules or updates present ones from the PowerShell Gallery, and
 * reports progress as page view state. The installation starts once, the first time view data is
 * requested, and again whenever a "run-installation" command arrives. RunInstall proceeds only for
 * admin users without a pending restart; other users get RestartElevated instead. While it runs,
 * installation mode is switched on and off around the work, and the step moves to Install and then
 * to Complete, or back to None on error, with PageStateChanged sent after each change. Exceptions
 * end up in OnError because the method is async void.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Apps;

public partial class InstallPowershellViewModel : InstallationViewModel
{
    private readonly UserInfo _userInfo;
    private readonly ISystemInfoService _systemInfoService;

    /// <summary>
    /// Shape of the object returned by GetViewData.
    /// </summary>
    private class ViewState
    {
        public required InstallationState InstallationState { get; set; }

        public required ProductState[] Modules { get; set; }
    }

    public override string PageName => "install-pelsara-powershell";

    public override string HeaderTitle => "Powershell Modules";

    /// <summary>
    /// Included in the view state through GetViewStateProperties and GetViewData.
    /// </summary>
    [ObservableProperty] private ProductState[] _modules = [];

    /// <summary>
    /// One-shot flag so that only the first GetViewData call starts the installation.
    /// </summary>
    private bool _startInstallation = true;
    

    public InstallPowershellViewModel(UserInfo userInfo, IMessenger messenger, ISystemInfoService systemInfoService,
        IProductInfoService productInfoService, ILogger log, ISettings settings,
        IProductInstallationService installationService)  : base(messenger, systemInfoService, productInfoService, settings, 
        installationService, log)
    {
        _userInfo = userInfo;
        _systemInfoService = systemInfoService;
    }

    protected override string[] GetViewStateProperties()
    {
        // Appends Modules to the property names the base class reports.
        return base.GetViewStateProperties().Concat([
            nameof(Modules)
        ]).ToArray();
    }

    public override void HandleCommand(string command, string data)
    {
        // The command is still passed to the base afterwards, so base handling also sees
        // "run-installation".
        if (command == "run-installation")
            RunInstall();

        base.HandleCommand(command, data);
    }

    public override object GetViewData()
    {
        // RunInstall runs synchronously up to its first await. For an admin without a pending
        // restart, the state returned below therefore already has the Install step, while the
        // script continues after this method returns.
        if (_startInstallation)
        {
            RunInstall();        
            _startInstallation = false;
        }

        return new ViewState
        {
            InstallationState = InstallationState,
            Modules = Modules
        };
    }



    /// <summary>
    /// Callers cannot await this method, so every failure is caught inside it and routed to
    /// OnError.
    /// </summary>
    private async void RunInstall()
    {
        try
        {

            if (_userInfo.IsAdmin)
            {
                // Returns before entering installation mode, so no state change or message is
                // sent.
                if (_systemInfoService.PendingRestart)
                    return;

                try
                {
                    // Paired with the finally block, so installation mode is switched off again
                    // even when the script throws.
                    Messenger.Send(new InstallationModeMessage(true));

                    // Creates an empty state at step None when none exists yet, so SetStep always
                    // has a state to work on.
                    InstallationState ??= new InstallationState(InstallationStep.None, [], 0);
                    InstallationState = InstallationState.SetStep(InstallationStep.Install);

                    Messenger.Send(new PageStateChanged());

                    // The parameter dictionary passed below is empty, so $ModuleNames keeps its
                    // default of the two modules. TLS 1.2 is added to the enabled protocols with
                    // -bor rather than replacing them.
                    const string installModulesScript = """
                                                  [CmdletBinding(DefaultParameterSetName = 'Default')]

                                                  param(
                                                      [Parameter(Mandatory = $false)]
                                                      [string[]] $ModuleNames = @( "Pelsara.ComputeClient", "Pelsara.IdentityClient" )
                                                  )

                                                  $ErrorActionPreference = "Stop"
                                                  [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12

                                                  Write-Information "Ensuring Powershell gallery is enabled" -InformationAction Continue
                                                  Get-PackageProvider NuGet -ForceBootstrap | Out-Null;
                                                  Set-PSRepository PSGallery -InstallationPolicy Trusted | Out-Null

                                                  $ModuleNames | ForEach-Object {
                                                      $ModuleName = $_
                                                      $module = Get-Module $ModuleName -ListAvailable
                                                      
                                                      if(-not $module){
                                                          Write-Information "Installing module $ModuleName" -InformationAction Continue
                                                          Install-Module $ModuleName -Force
                                                      }else {
                                                          Write-Information "Updating module $ModuleName" -InformationAction Continue
                                                          Update-Module $ModuleName -ErrorAction Continue
                                                      }
                                                  }

                                                  return $false
                                                  """;

                    // The script enables the gallery, then installs missing modules or updates
                    // present ones; a failed update continues rather than stopping the script. It
                    // returns false: module installs need no restart of the computer.
                    await RunInstallationScript(installModulesScript, new Dictionary<string, object>(), true);

                    // HasError is read after the script has finished: a failed run ends at None
                    // and a successful one at Complete.
                    InstallationState = InstallationState.SetStep(
                        InstallationState.HasError
                            ? InstallationStep.None
                            : InstallationStep.Complete);

                    Messenger.Send(new PageStateChanged());
                }
                finally
                {
                    Logger.LogDebug("Leaving installation mode");
                    Messenger.Send(new InstallationModeMessage(false));
                }
            }
            else
            {
                // Non-admin users never run the script here.
                RestartElevated();
            }
        }
        catch (Exception ex)
        {
            // Also catches exceptions from RestartElevated and from the script, the latter after
            // the finally block has already switched installation mode off.
            OnError(ex);
        }
    }

}
