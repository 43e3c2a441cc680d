/*
 * Owner side of a topic: gives snapshots and invalidates on request, and the typed form also
 * publishes values.
 */
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

public interface ITopicAuthority
{
    string Topic { get; }
    TopicSnapshot GetSnapshot();
    Task InvalidateAsync(TopicRefreshKind kind, CancellationToken cancellationToken);
}

public interface ITopicAuthority<T> : ITopicAuthority where T : class
{
    void Publish(T value);
}
