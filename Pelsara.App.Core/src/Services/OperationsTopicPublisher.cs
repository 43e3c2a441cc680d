/*
 * Turns operation-monitor change notifications into per-credentials snapshot publications.
 * Initialize subscribes the instance to pending and completed change messages. Each message reads
 * the monitor's current pending and completed lists for the message's ClientId and publishes them
 * through the topic authority that EnsureTopic gets or adds on the registry. The same snapshot
 * builder also feeds the authority's own snapshot delegate. Initialize must run first, since no
 * change messages reach this instance before it registers.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Replication;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Establishes the Operations topic as holder and observes operation changes
/// to publish snapshots.
///
/// Note: Topic creation uses ITopicRegistry directly.
/// </summary>
public sealed class OperationsTopicPublisher
    : IHasInitialize, IRecipient<PendingOperationsChanged>, IRecipient<CompletedOperationsChanged>
{
    private readonly ITopicRegistry _registry;
    private readonly IOperationMonitorService _monitor;
    private readonly IMessenger _messenger;
    private readonly ILogger _logger;

    public OperationsTopicPublisher(
        ITopicRegistry registry,
        IOperationMonitorService monitor,
        IMessenger messenger,
        ILogger logger)
    {
        _registry = registry;
        _monitor = monitor;
        _messenger = messenger;
        _logger = logger;
    }

    public void Initialize()
    {
        _logger.LogDebug("Operations topic publisher started (holder mode)");

        // Forward operation notifications to the topic
        _messenger.Register<PendingOperationsChanged>(this);
        _messenger.Register<CompletedOperationsChanged>(this);
    }

    /// <summary>
    /// Ensures the Operations topic exists on the ITopicRegistry and returns its
    /// authority.
    /// </summary>
    public ITopicAuthority<OperationsSnapshot> EnsureTopic(string credentialsId)
    {
        // The topic name is derived from credentialsId, giving one Operations topic per
        // credentials id.
        return _registry.GetOrAdd<OperationsSnapshot>(TopicNames.Operations(credentialsId), topic =>
        {
            // The authority's snapshot delegate ignores both of its arguments and rebuilds from
            // the monitor for the captured credentialsId.
            return new TopicAuthority<OperationsSnapshot>(
                topic,
                (_, _) => new ValueTask<OperationsSnapshot>(BuildSnapshot(credentialsId)),
                _registry);
        });
    }

    /// <summary>
    /// Both change kinds trigger the same full rebuild, so a pending-only change republishes the
    /// completed list as well.
    /// </summary>
    public void Receive(PendingOperationsChanged message) => PublishSnapshot(message.ClientId);

    public void Receive(CompletedOperationsChanged message) => PublishSnapshot(message.ClientId);

    private void PublishSnapshot(string credentialsId)
    {
        var snapshot = BuildSnapshot(credentialsId);
        _logger.LogTrace(
            "Publishing operations for connection {connection}: pending={pending}, completed={completed}",
            credentialsId, snapshot.Pending.Length, snapshot.Completed.Length);
        // Going through EnsureTopic means no separate setup step is needed for a credentials id
        // before its first change is published.
        EnsureTopic(credentialsId).Publish(snapshot);
    }

    /// <summary>
    /// ToArray copies the monitor's sequences into new arrays, fixing the snapshot at the state of
    /// this call even if the monitor's collections change later.
    /// </summary>
    private OperationsSnapshot BuildSnapshot(string credentialsId) => new(
        _monitor.GetPendingOperations(credentialsId).ToArray(),
        _monitor.GetCompletedOperations(credentialsId).ToArray());
}
