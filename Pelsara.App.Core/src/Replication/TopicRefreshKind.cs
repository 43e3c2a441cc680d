/*
 * Whether a topic invalidation refreshes only locally or online.
 */
namespace Pelsara.App.Replication;

public enum TopicRefreshKind
{
    Local,
    Online
}
