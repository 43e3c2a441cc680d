/*
 * Wraps a local ISystemInfoService. While the background task runs, it fetches system information
 * from the other process over the connection pool, in either refresh mode or cached mode, and
 * caches each reply in the wrapped service. When the task is not running, the reply is missing, or
 * the call throws, the local service answers instead. The internet check and the restart flag are
 * always answered locally, and the pipe queries send the local restart flag along.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Framework;
using Pelsara.App.IPC;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

public class PipeSystemInfoDecorator : PelsaraAppPipeClientBase, ISystemInfoService
{
    private ISystemInfoService _decorated;
    private ILogger _log;
    private ApplicationStateService _appState;

    public PipeSystemInfoDecorator(ISystemInfoService decorated,
        ILogger log,
        ApplicationStateService appState,
        IInterProcessConnectionPool connectionPool) : base(connectionPool)
    {
        _decorated = decorated;
        _log = log;
        _appState = appState;
    }

    public async ValueTask<SystemInfo> UpdateSystemInformation(CancellationToken cancellationToken)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.UpdateSystemInformation(cancellationToken);

        try
        {
            // collect true asks the other process for a fresh collection rather than its cached
            // copy.
            return await QuerySystemInfoAsync(true, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error collecting system info via pipe");
            return await _decorated.UpdateSystemInformation(cancellationToken);
        }
    }

    public async ValueTask<SystemInfo> GetCachedSystemInfo(CancellationToken cancellationToken)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.GetCachedSystemInfo(cancellationToken);

        try
        {
            // collect false asks the other process only for the system information it already
            // holds.
            return await QuerySystemInfoAsync(false, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error reading system info via pipe");
            return await _decorated.GetCachedSystemInfo(cancellationToken);
        }
    }

    /// <summary>
    /// This check never uses the pipe; connectivity is always tested by the local service.
    /// </summary>
    public bool HasInternetConnection()
    {
        return _decorated.HasInternetConnection();
    }

    public bool PendingRestart
    {
        get => _decorated.PendingRestart;
        set => _decorated.PendingRestart = value;
    }

    public void SetSystemInfo(SystemInfo systemInfo)
    {
        _decorated.SetSystemInfo(systemInfo);
    }

    public async ValueTask<SystemInfo> QuerySystemInfoAsync(bool collect, CancellationToken cancellationToken)
    {
        // The local pending-restart flag travels with each request.
        var request = new SystemInfoRequest
        {
            Collect = collect,
            PendingRestart = _decorated.PendingRestart
        };

        var response = await SendAndWaitReplyAsync<SystemInfoRequest, SystemInfoResponse?>(
            "system_info_request", "system_info_response", request, cancellationToken);


        // A missing reply, or a reply without system info, falls back to the local call that
        // matches collect: true refreshes and false reads the cache.
        if (response?.SystemInfo == null)
            return collect
                ? await _decorated.UpdateSystemInformation(cancellationToken)
                : await _decorated.GetCachedSystemInfo(cancellationToken);

        // Caching the reply means later local reads return the information from the other process.
        _decorated.SetSystemInfo(response.SystemInfo);
        // Only a true flag is copied, so a reply with false never clears a restart that is already
        // pending locally.
        if (response is { PendingRestart: true })
            _decorated.PendingRestart = true;

        return response.SystemInfo;
    }
}
