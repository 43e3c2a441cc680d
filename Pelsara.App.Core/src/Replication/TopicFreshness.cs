/*
 * Offline and Pending are aliases with the same values as LocalFallback and Stale.
 */
namespace Pelsara.App.Replication;

public enum TopicFreshness
{
    Stale,
    Live,
    LocalFallback,
    Offline = LocalFallback,
    Pending = Stale
}
