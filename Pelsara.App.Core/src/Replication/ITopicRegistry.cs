/*
 * Registry of topic authorities keyed by topic name, with typed and untyped lookup and GetOrAdd,
 * whose factory receives the topic name. It also lists all snapshots and offers an event for
 * published snapshots next to NotifyPublished.
 */
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

public interface ITopicRegistry
{
    event Action<TopicSnapshot>? SnapshotPublished;
    void Add(ITopicAuthority authority);
    ITopicAuthority<T> GetOrAdd<T>(string topic, Func<string, ITopicAuthority<T>> factory) where T : class;
    ITopicAuthority GetAuthority(string topic);
    ITopicAuthority<T> Get<T>(string topic) where T : class;
    TopicSnapshot[] GetSnapshots();
    void NotifyPublished(TopicSnapshot snapshot);
}
