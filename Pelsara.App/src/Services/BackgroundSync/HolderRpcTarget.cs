/*
 * Serves one foreground connection's RPC calls. It reads and invalidates the holder's topic
 * authorities, forwards queries and flags to shared services, and registers the session with the
 * broadcaster. SubscribeAsync is the only call that registers the session, so the client receives
 * pushed updates only after calling it, and the same call returns the current snapshots.
 * Install-state changes are relayed as a message and broadcast to clients. Operation calls ensure
 * a per-connection operations topic before handing work to the operation monitor.
 */
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

/// <summary>
/// The holder's implementation of <see cref="IHolderRpc"/> for one accepted
/// foreground instance connection.
/// </summary>
public sealed class HolderRpcTarget(
    ITopicRegistry registry,
    IProductInfoService productInfoService,
    IModulesInfoService modulesInfoService,
    ISystemInfoService systemInfoService,
    IOperationMonitorService operationMonitorService,
    IPelsaraConfigurationReaderService configurationReader,
    OperationsTopicPublisher operationsPublisher,
    IMessenger messenger,
    IHolderBroadcaster broadcaster,
    Action registerSession,
    ILogger logger)
    : IHolderRpc
{
    private readonly ITopicRegistry _registry = registry;
    private readonly IProductInfoService _productInfoService = productInfoService;
    private readonly IModulesInfoService _modulesInfoService = modulesInfoService;
    private readonly ISystemInfoService _systemInfoService = systemInfoService;
    private readonly IOperationMonitorService _operationMonitorService = operationMonitorService;
    private readonly IPelsaraConfigurationReaderService _configurationReader = configurationReader;
    private readonly OperationsTopicPublisher _operationsPublisher = operationsPublisher;
    private readonly IMessenger _messenger = messenger;
    private readonly IHolderBroadcaster _broadcaster = broadcaster;
    private readonly Action _registerSession = registerSession;
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Registering before the snapshots are read means an update published between the two calls is
    /// either already in the snapshot or pushed to the newly registered session.
    /// </summary>
    public Task<TopicSnapshot[]> SubscribeAsync(CancellationToken cancellationToken)
    {
        _registerSession();
        return Task.FromResult(_registry.GetSnapshots());
    }

    /// <summary>
    /// The authority refreshes first, Online when onlineRefresh is true and Local otherwise, and
    /// the snapshot is taken only after that await, so the caller gets the post-refresh state.
    /// </summary>
    public async Task<TopicSnapshot> RefreshTopicAsync(
        string topic,
        bool onlineRefresh,
        CancellationToken cancellationToken)
    {
        var authority = _registry.GetAuthority(topic);
        await authority.InvalidateAsync(
            onlineRefresh ? TopicRefreshKind.Online : TopicRefreshKind.Local,
            cancellationToken);
        return authority.GetSnapshot();
    }

    public Task<bool> IsUpdatingProductsAsync(CancellationToken cancellationToken) =>
        _productInfoService.IsUpdatingProducts(cancellationToken).AsTask();

    public Task<bool> IsUpdatingModulesAsync(CancellationToken cancellationToken) =>
        _modulesInfoService.IsUpdatingModules(cancellationToken).AsTask();

    /// <summary>
    /// Only sets a flag on the holder's system info service; no topic is invalidated or broadcast
    /// here.
    /// </summary>
    public Task SetPendingRestartAsync(CancellationToken cancellationToken)
    {
        _systemInfoService.PendingRestart = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The message goes to the holder's own messenger in both cases. On finishing, the three system
    /// topics are re-read in sequence before false is broadcast, so clients learn that installation
    /// ended only after the state is current.
    /// </summary>
    public async Task NotifyInstallStateChangedAsync(bool installing, CancellationToken cancellationToken)
    {
        _messenger.Send(new InstallationModeMessage(installing, true));

        if (installing)
        {
            await _broadcaster.BroadcastInstallModeAsync(true);
            return;
        }

        // Installation finished: re-read the cached system state right away.
        await _registry.GetAuthority(TopicNames.SystemInfo)
            .InvalidateAsync(TopicRefreshKind.Local, cancellationToken);
        await _registry.GetAuthority(TopicNames.ProductState)
            .InvalidateAsync(TopicRefreshKind.Local, cancellationToken);
        await _registry.GetAuthority(TopicNames.ModuleState)
            .InvalidateAsync(TopicRefreshKind.Local, cancellationToken);
        await _broadcaster.BroadcastInstallModeAsync(false);
    }

    // Operation tracking

    public async Task<bool> TrackOperationAsync(
        string credentialsId,
        string operationId,
        CancellationToken cancellationToken)
    {
        _logger.LogTrace(
            "Holder received TrackOperation {operation} for connection {connection}",
            operationId, credentialsId);

        // When the connection cannot be resolved, even after reloading the
        // clients, the foreground tracks the operation locally instead.
        if (_configurationReader.GetCredentialsByConnectionKey(credentialsId) is null)
        {
            // Only one reload is tried per miss, and it runs on every call whose id is unknown, so
            // repeated unknown ids each trigger a reload.
            await _configurationReader.RefreshClients(cancellationToken);
            if (_configurationReader.GetCredentialsByConnectionKey(credentialsId) is null)
            {
                _logger.LogTrace(
                    "Holder cannot resolve connection {connection}; foreground will track locally",
                    credentialsId);
                return false;
            }
        }

        // The connection's operations topic is ensured before the monitor is called, here and in
        // the two methods below.
        _operationsPublisher.EnsureTopic(credentialsId);
        _operationMonitorService.TrackOperation(operationId, credentialsId);
        _logger.LogTrace(
            "Holder now tracking operation {operation} for connection {connection}",
            operationId, credentialsId);
        return true;
    }

    /// <summary>
    /// Unlike TrackOperationAsync, this and ClearCompletedOperationsAsync skip the credentials
    /// check and call the monitor directly.
    /// </summary>
    public Task RefreshOperationAsync(
        string credentialsId,
        string operationId,
        CancellationToken cancellationToken)
    {
        _operationsPublisher.EnsureTopic(credentialsId);
        _operationMonitorService.RefreshOperation(operationId, credentialsId);
        return Task.CompletedTask;
    }

    public Task ClearCompletedOperationsAsync(
        string credentialsId,
        CancellationToken cancellationToken)
    {
        _operationsPublisher.EnsureTopic(credentialsId);
        _operationMonitorService.ClearCompletedOperations(credentialsId);
        return Task.CompletedTask;
    }
}
