/*
 * Internal write side of a topic: apply a snapshot or mark its freshness.
 */
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

internal interface IReplicatedTopicInternal
{
    bool Apply(TopicSnapshot snapshot);
    void Mark(TopicFreshness freshness);
}
