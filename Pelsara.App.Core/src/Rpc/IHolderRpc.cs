using PolyType;
using StreamJsonRpc;

namespace Pelsara.App.Rpc;

/// <summary>Versioned JSON-RPC contract between the holder and its clients.</summary>
[JsonRpcContract]
[GenerateShape]
public partial interface IHolderRpc
{
    /// <summary>Registers the caller and returns a snapshot of every topic.</summary>
    Task<TopicSnapshot[]> SubscribeAsync(CancellationToken cancellationToken);

    /// <summary>Reports a client-owned operation as active.</summary>
    Task<bool> TrackOperationAsync(string credentialsId, string operationId, CancellationToken cancellationToken);

    /// <summary>Refreshes one tracked operation.</summary>
    Task RefreshOperationAsync(string credentialsId, string operationId, CancellationToken cancellationToken);

    /// <summary>Removes completed operation state for a credential.</summary>
    Task ClearCompletedOperationsAsync(string credentialsId, CancellationToken cancellationToken);

    /// <summary>Forces a refresh of a single topic, optionally against online sources.</summary>
    Task<TopicSnapshot> RefreshTopicAsync(string topic, bool onlineRefresh, CancellationToken cancellationToken);

    /// <summary>True while the holder is downloading updated products.</summary>
    Task<bool> IsUpdatingProductsAsync(CancellationToken cancellationToken);

    /// <summary>True while the holder is downloading updated modules.</summary>
    Task<bool> IsUpdatingModulesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The client reports its own install-state change to the holder.
    /// </summary>
    Task NotifyInstallStateChangedAsync(bool installing, CancellationToken cancellationToken);

    /// <summary>
    /// This marks that a restart is pending in the holder.
    /// </summary>
    Task SetPendingRestartAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Epoch and Version travel with each payload so receivers can order snapshots of the same topic.
/// </summary>
public sealed record TopicSnapshot(string Topic, Guid Epoch, long Version, string PayloadJson);
