/*
 * Runs as a hosted background service whose behaviour is fixed by BackgroundMode. In foreground
 * mode it mirrors the holder connection into BackgroundTaskRunning and keeps the flag updated
 * through StateChanged; UpdateState uses that flag to skip the local refresh. Each timer tick
 * calls UpdateState, which either invalidates the holder topics or calls the three info services
 * and then announces each topic on the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Framework;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Keeps the system, product and module state fresh every five minutes. The background instance
/// refreshes its holder topics; a foreground instance follows the holder connection and refreshes
/// locally only while the holder is unreachable.
/// </summary>
public class SystemStateBackgroundWatcher : BackgroundService
{
    private static readonly string[] Topics = [TopicNames.SystemInfo, TopicNames.ProductState, TopicNames.ModuleState];

    private readonly ApplicationStateService _stateService;
    private readonly IHolderConnection _holder;
    private readonly ITopicRegistry _registry;
    private readonly ISystemInfoService _systemInfoService;
    private readonly IProductInfoService _productInfoService;
    private readonly IModulesInfoService _modulesInfoService;
    private readonly IMessenger _messenger;
    private readonly UiDispatch _uiDispatch;
    private readonly ILogger<SystemStateBackgroundWatcher> _logger;

    public SystemStateBackgroundWatcher(ApplicationStateService stateService, IHolderConnection holder,
        ITopicRegistry registry, ISystemInfoService systemInfoService, IProductInfoService productInfoService,
        IModulesInfoService modulesInfoService, IMessenger messenger, UiDispatch uiDispatch,
        ILogger<SystemStateBackgroundWatcher> logger)
    {
        _stateService = stateService;
        _holder = holder;
        _registry = registry;
        _systemInfoService = systemInfoService;
        _productInfoService = productInfoService;
        _modulesInfoService = modulesInfoService;
        _messenger = messenger;
        _uiDispatch = uiDispatch;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_stateService.BackgroundMode)
        {
            // Set from the current state before subscribing, so the flag is right before the first
            // change event arrives. The handler is never removed.
            _stateService.BackgroundTaskRunning = _holder.State == HolderConnectionState.Connected;
            _holder.StateChanged += (_, state) =>
                _stateService.BackgroundTaskRunning = state == HolderConnectionState.Connected;
        }

        // PeriodicTimer first ticks after five minutes, not at once. A tick missed while
        // UpdateState runs makes the next wait complete immediately instead of queuing several
        // ticks.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        try
        {
            // The holder fills its topics at once; a foreground instance reads them at start.
            if (_stateService.BackgroundMode)
                await UpdateState(stoppingToken);
            // Cancelling stoppingToken makes the wait throw OperationCanceledException, which the
            // empty catch turns into a normal end.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await UpdateState(stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task UpdateState(CancellationToken cancellationToken)
    {
        try
        {
            if (_stateService.BackgroundMode)
            {
                // Topics are invalidated one after another with the Local kind; in this mode the
                // info services are never called directly.
                foreach (var topic in Topics)
                    await _registry.GetAuthority(topic).InvalidateAsync(TopicRefreshKind.Local, cancellationToken);
                return;
            }

            // A connected holder keeps the replicated topics fresh itself.
            if (_stateService.BackgroundTaskRunning)
                return;

            // Awaited in this order. An exception in one of them skips the later updates and all
            // change messages.
            await _systemInfoService.UpdateSystemInformation(cancellationToken);
            await _productInfoService.UpdateInstallState(true, cancellationToken);
            await _modulesInfoService.UpdatePsModulesState(true, cancellationToken);
            // Each message is sent through UiDispatch, so recipients of SystemStateChanged run on
            // the UI thread.
            foreach (var topic in Topics)
                _uiDispatch.Invoke(() => _messenger.Send(new SystemStateChanged(topic)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged only at Debug level. Cancellation is excluded by the filter and
            // reaches the catch in ExecuteAsync.
            _logger.LogDebug(ex, "Error in system state background update");
        }
    }
}
