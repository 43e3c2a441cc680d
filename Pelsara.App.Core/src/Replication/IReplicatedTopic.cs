/*
 * Read side of a replicated topic: the current value with version and freshness, change events,
 * and an async getter.
 */
namespace Pelsara.App.Replication;

public interface IReplicatedTopic<T> where T : class
{
    string Topic { get; }
    T? Current { get; }
    long Version { get; }
    TopicFreshness Freshness { get; }
    event EventHandler<TopicChangedEventArgs<T>>? Changed;
    ValueTask<T> GetAsync(CancellationToken cancellationToken);
}
