/*
 * Reports installed and gallery versions of two fixed PowerShell modules by running an embedded
 * script through the script host, and keeps the latest results in an array cache.
 * UpdatePsModulesState lets only one refresh run at a time through a one-slot semaphore. It
 * queries each module in turn and replaces the cache only after both queries finish, keeping the
 * previous available version when a local-only query leaves it empty. GetCachedModulesState fills
 * the cache on first use, and the _updatingModules flag lets callers and SetStates see that a
 * refresh is pending. A NoInternetConnectionException during a refresh returns the existing cache
 * instead of propagating.
 */
using System.Threading;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Queries installed and gallery versions of the two Pelsara PowerShell modules through a script host
/// and caches the last result set.
/// </summary>
public class ModulesInfoService(IPowershellScriptHost powershellScriptHost, ILogger logger)
    : IModulesInfoService
{
    /// <summary>
    /// Null until the first completed refresh or a SetStates call; every public path returns an
    /// empty array in place of null.
    /// </summary>
    private ProductState[] _modules;

    /// <summary>
    /// One slot, so script queries from overlapping refreshes never run together; every acquisition
    /// is released in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _updateModulesLock = new(1);
    private bool _updatingModules;
    /// <summary>
    /// Every caller sets this on entry and the refresh holding the lock clears it, so a waiter that
    /// finds it false knows a refresh began after its own request.
    /// </summary>
    private bool _updateRequested;


    /// <summary>
    /// Forwards to GetModuleInfoInternal with the first two arguments in the opposite order.
    /// </summary>
    public async ValueTask<ProductState> GetModuleInfo(bool remoteUpdate, string moduleName, CancellationToken cancellationToken = default)
    {
        return await GetModuleInfoInternal(moduleName, remoteUpdate, cancellationToken);

    }

    /// <summary>
    /// Sends ModuleName and RemoteUpdate as script parameters and logs non-blank host messages at
    /// trace level. For example, with remoteUpdate false the script still returns Available equal
    /// to Installed, but the result carries a null AvailableVersion.
    /// </summary>
    public async ValueTask<ProductState> GetModuleInfoInternal(
        string moduleName, bool remoteUpdate = true, CancellationToken cancellationToken = default)
    {
        // The script picks the highest installed version from Get-Module -ListAvailable. Available
        // starts equal to Installed and is replaced by the PowerShell Gallery version only when
        // RemoteUpdate is true, Find-Module exists and the module is found. When nothing is
        // installed, Installed is unset and Available is "latest".
        var result = await powershellScriptHost.RunScript("[CmdletBinding(DefaultParameterSetName = 'Default')]\r\n\r\nparam(\r\n    [Parameter(Mandatory = $true)]\r\n    [string]\r\n    $ModuleName,\r\n    [Parameter(Mandatory = $true)]\r\n    [boolean]\r\n    $RemoteUpdate\r\n)\r\n\r\nFunction Test-CommandExist {\r\n[CmdletBinding()]\r\n    [OutputType([System.Boolean])]\r\n    param(\r\n        [Parameter(Mandatory = $true)]\r\n        [string] $command\r\n    )\r\n\r\n    $oldPreference = $ErrorActionPreference\r\n    $ErrorActionPreference = \"stop\"\r\n\r\n    try {\r\n        if(Get-Command $command){\r\n            $true\r\n        }\r\n    } catch {\r\n        $false\r\n    } finally {\r\n        $ErrorActionPreference=$oldPreference\r\n    }\r\n\r\n}\r\n\r\n$ErrorActionPreference = \"Stop\"\r\n[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12\r\n\r\n\r\n$installed= Get-Module $ModuleName -ListAvailable -ErrorAction SilentlyContinue `\r\n   | Sort-Object Version -Descending | Select-Object -First 1\r\n\r\nif($installed){\r\n   $installedVersion = $installed.Version.ToString()\r\n   $availableVersion = $installedVersion\r\n   \r\n   if($RemoteUpdate){\r\n       if((Test-CommandExist \"Find-Module\")){\r\n           $available = Find-Module $ModuleName -Repository PSGallery -ErrorAction SilentlyContinue\r\n           if($available){\r\n               $availableVersion = $available.Version.ToString()\r\n           }\r\n       }\r\n   }\r\n} else{\r\n   $availableVersion = \"latest\"\r\n}\r\nreturn @{\r\n    Installed = $installedVersion\r\n    Available = $availableVersion\r\n}\r\n",
            new Dictionary<string, object>
            {
                { "ModuleName", moduleName },
                { "RemoteUpdate", remoteUpdate }
            }, message =>
            {

                if (!string.IsNullOrWhiteSpace(message.Message))
                    logger.LogTrace("Module info message: {Message}", message.Message);
            }, cancellationToken);

        (string moduleInstalled, string moduleAvailable) = ParseModuleInfo(result);

        logger.LogTrace(
            "Module {ModuleName} installed version: {Installed}, available version: {Available}", 
            moduleName, moduleInstalled, moduleAvailable);

        // A null AvailableVersion on local-only queries tells UpdatePsModulesState to fall back to
        // the cached gallery version.
        return new ProductState()
        {
            Name = moduleName,
            InstalledVersion = moduleInstalled,
            AvailableVersion = remoteUpdate ? moduleAvailable : null,
        };

    }

    /// <summary>
    /// Returns the cache when present. It returns an empty array without waiting while a refresh is
    /// pending and nothing is cached; otherwise it runs a local-only refresh.
    /// </summary>
    public async ValueTask<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken)
    {
        if (_modules is not null)
            return _modules ?? [];

        if (_updatingModules)
            return _modules ?? [];

        if (_modules == null)
        {
            await UpdatePsModulesState(true, cancellationToken);

        }
        return _modules ?? [];
    }

    public async ValueTask<ProductState[]> UpdatePsModulesState(bool localState, CancellationToken cancellationToken)
    {
        // Both flags are set before waiting on the lock, so IsUpdatingModules and SetStates see a
        // refresh that is still queued.
        _updatingModules = true;
        _updateRequested = true;
        await _updateModulesLock.WaitAsync(cancellationToken);
        try
        {
            // A local-only refresh that waited behind one that started after its request returns
            // that fresh cache instead of querying again; a gallery check always runs.
            if (!_updateRequested && localState)
                return _modules ?? [];
            _updateRequested = false;

            var modules = new List<ProductState>();
            // Captured before the query so a local refresh keeps the last known gallery version.
            // Example: the cache holds Available 2.1.0 and the local query returns Installed 2.0.0
            // with Available null, so the new entry keeps 2.1.0.
            var oldModuleState = _modules?.FirstOrDefault(x => x.Name == "Pelsara.ComputeClient");
            var moduleState = await GetModuleInfo(!localState, "Pelsara.ComputeClient", cancellationToken);
            if (moduleState != null)
                modules.Add(new ProductState
                {
                    Name = "Pelsara.ComputeClient",
                    InstalledVersion = moduleState.InstalledVersion,
                    AvailableVersion = moduleState.AvailableVersion ?? oldModuleState?.AvailableVersion
                });

            oldModuleState = _modules?.FirstOrDefault(x => x.Name == "Pelsara.IdentityClient");
            moduleState = await GetModuleInfo(!localState, "Pelsara.IdentityClient", cancellationToken);
            if (moduleState != null)
                modules.Add(new ProductState
                {
                    Name = "Pelsara.IdentityClient",
                    InstalledVersion = moduleState.InstalledVersion,
                    AvailableVersion = moduleState.AvailableVersion ?? oldModuleState?.AvailableVersion
                });

            // The cache is swapped in one assignment only after both queries succeed, so readers
            // never see a half-built list.
            _modules = modules.ToArray();

            return _modules ?? [];
        }
        catch (NoInternetConnectionException)
        {
            // The previous cache is kept unchanged; other exceptions propagate after the finally
            // block runs.
            return _modules ?? [];
        }
        finally
        {
            _updatingModules = false;
            _updateModulesLock.Release();
        }

    }

    public ValueTask<bool> IsUpdatingModules(CancellationToken cancellationToken)
    {
        return new ValueTask<bool>(_updatingModules);
    }

    /// <summary>
    /// Replaces the cache only while no refresh is flagged as pending.
    /// </summary>
    public void SetStates(ProductState[] productStates)
    {
        if(!_updatingModules)
            _modules = productStates;
    }

    /// <summary>
    /// Reads the Installed and Available members of the first result dynamically, with Available
    /// defaulting to Installed. An empty result gives (null, null); script output of 1.2.0 and
    /// 1.3.0 gives ("1.2.0", "1.3.0").
    /// </summary>
    internal static (string? Installed, string? Available) ParseModuleInfo(object?[] results)
    {
        if (results.Length == 0)
            return (null, null);

        dynamic info = results[0]!;
        string installed = info.Installed;
        string available = info.Available ?? installed;
        return (installed, available);
    }
}
