/*
 * Resolves what a catlet's parent configuration expands to by sending the compute API a throwaway
 * config that names only the parent and project, then deserializing the expanded result.
 * ResolveParentConfigAsync reuses the last result for the same parent/project pair, cancels and
 * waits out any resolve still running, then runs one resolve at a time behind a one-slot
 * semaphore. On API 1.1 or later it first asks the server to populate variables and fills the
 * required ones with placeholder values before expanding. Results, errors and busy state are
 * published through observable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.Functional;
using Pelsara.App.Extensions;
using Pelsara.App.Services;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Variables;
using VariableType = Pelsara.ConfigModel.Variables.VariableType;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public abstract partial class CatletConfigViewModelBase(
    IMessenger messenger,
    ILogger logger,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader)
    : PelsaraClientViewModelBase(messenger, logger, environment, configurationReader)
{
    /// <summary>
    /// One slot, so only one resolve runs at a time; every path past the wait releases it in the
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _resolveLock = new(1, 1);
    /// <summary>
    /// LastParent and LastResolveProject form the cache key; they are set before the request runs,
    /// so repeating a pair that failed returns the null ParentConfig without retrying.
    /// </summary>
    protected string? LastParent;
    protected string? LastResolveProject;
    /// <summary>
    /// Source for the resolve in flight, linked to the page's CancellationToken so cancelling the
    /// page also stops it.
    /// </summary>
    private CancellationTokenSource? _cancelResolve;

    private ApiVersionInfo? _apiVersionInfo;

    [ObservableProperty]
    private bool _resolvingParent;

    [ObservableProperty] private CatletConfig? _parentConfig;

    [ObservableProperty] private string? _parentResolveError;

    protected async Task<ApiVersionInfo?> GetApiVersion(ComputeClientsFactory factory)
    {
        // Cached after the first successful lookup or 404; other failures leave it null, so the
        // next call queries again.
        if (_apiVersionInfo is not null)
            return _apiVersionInfo;

        try
        {
            var versionClient = factory.CreateVersionClient();
            var version = (await versionClient.GetAsync()).Value.LatestVersion;
            _apiVersionInfo = new ApiVersionInfo(version.Major, version.Minor);
        }
        catch (Azure.RequestFailedException e) when (e.Status == 404)
        {
            // someone is running an outdated compute client. Let's assume the minimum
            // supported version
            _apiVersionInfo = new ApiVersionInfo(1, 0);
        }

        return _apiVersionInfo;
    }

    protected async Task<CatletConfig?> ResolveParentConfigAsync(string parent, string? project)
    {
        // A cache hit returns the current ParentConfig, which may be null.
        if (LastParent == parent && LastResolveProject == project)
            return ParentConfig;

        // Cancels the running resolve and polls every 200 ms until its finally block clears
        // ResolvingParent; Task.Delay throws if the page token is cancelled.
        while (ResolvingParent && !CancellationToken.IsCancellationRequested)
        {
            if (_cancelResolve is not null)
            {
                await _cancelResolve.CancelAsync();
            }

            await Task.Delay(200, CancellationToken);
        }

        if (CancellationToken.IsCancellationRequested)
            return null;


        // Kept locally as well, so the finally block disposes this call's source even after a newer
        // call has replaced the field.
        var cancelResolve = _cancelResolve = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);

        var localToken = cancelResolve.Token;
        // This wait sits outside the try, so a cancellation here propagates to the caller.
        await _resolveLock.WaitAsync(localToken);
        LastParent = parent;
        LastResolveProject = project;
        // Cleared up front so observers see no stale parent or error while the new one resolves.
        ParentConfig = null;
        ParentResolveError = null;


        try
        {
            var factory = GetClientsFactory();
            // Without a clients factory this returns the just-cleared null; the finally block
            // still releases the lock.
            if (factory is null)
                return ParentConfig;

            ResolvingParent = true;

            // The fixed name only fills the config's name; it is replaced with the parent after
            // expansion.
            var parentOnlyConfig = new CatletConfig
            {
                Parent = parent,
                Project = project,
                Name = "parent-c-o-n-f-i-g-s-i-m-u-l-a-t-i-o-n-z-z-z-z-zz"
            };

            var catletClient = factory.CreateCatletsClient();
            var opClient = factory.CreateOperationsClient();

            var apiVersion = await GetApiVersion(factory);
            var serializedConfig = parentOnlyConfig.SerializeToElement();

            // Same major and at least the given minor: a server at 1.3 passes and populates
            // variables, while 1.0 (the 404 fallback) or 2.0 skips straight to expansion.
            if (apiVersion!.IsCompatible(1, 1))
            {
                // On a failed operation the callback stores its status message in
                // ParentResolveError and no result comes back.
                var populateResult = await (await catletClient.PopulateConfigVariablesAsync(
                        new PopulateCatletConfigVariablesRequest(serializedConfig)
                        {
                            CorrelationId = Guid.NewGuid()
                        }, localToken))
                    .WaitForCompletionAsync<CatletConfigOperationResult>(opClient, localToken, failedOperation =>
                        { ParentResolveError = failedOperation.StatusMessage; });


                if (populateResult is not null)
                {
                    var populatedConfig = CatletConfigJsonSerializer.Deserialize(populateResult.Configuration);
                    parentOnlyConfig.Variables = populatedConfig.Variables;

                    // Placeholder values stand in for required variables so the expansion request
                    // has a value for each one.
                    FillRequiredVariables(parentOnlyConfig.Variables ?? []);

                    serializedConfig = parentOnlyConfig.SerializeToElement();
                }
            }

            
            var expandResult = await (await catletClient.ExpandNewConfigAsync(
                    new ExpandNewCatletConfigRequest(serializedConfig)
                    {
                        CorrelationId = Guid.NewGuid(),
                        ShowSecrets = false
                    }, localToken))
                .WaitForCompletionAsync<CatletConfigOperationResult>(opClient,
                    localToken, failedOperation => { ParentResolveError = failedOperation.StatusMessage; });

            var expandedConfig = expandResult?.Configuration;
            // Without an expanded configuration, ParentConfig stays null and the method falls
            // through to return null.
            if (expandedConfig.HasValue)
            {
                var parentConfig = CatletConfigJsonSerializer.Deserialize(expandedConfig.Value);
                // the expanded config still has the artificial name.
                parentConfig.Name = parent;
                ParentConfig = parentConfig;

                return parentConfig;
            }
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is only logged; ParentResolveError is set
            // solely by the failure callbacks.
            Logger.LogDebug(ex, "could not resolve parent config");
        }
        finally
        {
            // Disposes this call's own source, not whatever _cancelResolve now holds.
            cancelResolve.Dispose();
            ResolvingParent = false;
            _resolveLock.Release();
        }

        return null;
    }

    private static void FillRequiredVariables(VariableConfig[] variableConfigs)
    {
        if (variableConfigs.Length == 0)
            return;

        // A missing Required flag counts as required.
        foreach (var variableConfig in variableConfigs.Where(x => x.Required.GetValueOrDefault(true)))
        {
            // A missing Type falls to the enum's default value; any other type throws, which the
            // resolve's catch block logs.
            variableConfig.Value = variableConfig.Type.GetValueOrDefault() switch
            {
                VariableType.String => "V",
                VariableType.Boolean => "true",
                VariableType.Number => "1",
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    public class ApiVersionInfo(int major, int minor)
    {
        public int Major { get; } = major;
        public int Minor { get; } = minor;

        /// <summary>
        /// For example ApiVersionInfo(1, 2).IsCompatible(1, 1) is true, while ApiVersionInfo(2,
        /// 0).IsCompatible(1, 1) is false because the major differs.
        /// </summary>
        public bool IsCompatible(int major, int minor)
        {
            return Major == major && Minor >= minor;
        }
    }
}
