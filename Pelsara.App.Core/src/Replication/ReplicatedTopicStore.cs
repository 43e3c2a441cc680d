/*
 * Routes incoming snapshots to a client replica for each topic name, creating each replica on its
 * first GetTopic. Snapshots for names not yet requested are buffered, one per name, and applied
 * inside GetTopic when the replica is created. All other applies and marks run after the store
 * lock is released.
 */
using System.Collections.Generic;
using System.Linq;
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

public sealed class ReplicatedTopicStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, IReplicatedTopicInternal> _topics = new();
    private readonly Dictionary<string, TopicSnapshot> _pending = new();

    public IReplicatedTopic<T> GetTopic<T>(string topic) where T : class
    {
        lock (_gate)
        {
            // A later call with a different T for the same name fails at this cast.
            if (_topics.TryGetValue(topic, out var existing))
                return (IReplicatedTopic<T>)existing;

            var created = new ReplicatedTopic<T>(topic);
            _topics[topic] = created;

            // apply a buffered snapshot that arrived before the topic existed
            if (_pending.Remove(topic, out var pending))
                created.Apply(pending);

            return created;
        }
    }

    public bool Apply(TopicSnapshot snapshot)
    {
        IReplicatedTopicInternal topic;
        lock (_gate)
        {
            // A held snapshot is kept unless the new one is from another epoch or has a higher
            // version: held E/4 is replaced by E/5 or F/1, but not by E/3.
            if (!_topics.TryGetValue(snapshot.Topic, out topic!))
            {
                // not materialized yet — buffer the newest snapshot for it
                if (!_pending.TryGetValue(snapshot.Topic, out var held)
                    || held.Epoch != snapshot.Epoch
                    || snapshot.Version > held.Version)
                    _pending[snapshot.Topic] = snapshot;
                return false;
            }
        }

        return topic.Apply(snapshot);
    }

    public void ApplyAll(IEnumerable<TopicSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
            Apply(snapshot);
    }

    /// <summary>Marks every materialized topic with the given freshness.</summary>
    public void MarkAll(TopicFreshness freshness)
    {
        IReplicatedTopicInternal[] topics;
        lock (_gate)
            topics = _topics.Values.ToArray();

        // Marking runs on a copied array after the lock is released, so change handlers run
        // without the store lock held.
        foreach (var topic in topics)
            topic.Mark(freshness);
    }
}
