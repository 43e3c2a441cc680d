/*
 * Tests topic replication. A TopicAuthority publishes versioned snapshots of a value through a
 * TopicRegistry, and a ReplicatedTopicStore applies them. For each topic the store keeps the
 * current value, version and freshness, and it raises Changed. The store orders snapshots by epoch
 * and version. HolderConnection marks the topics stale and then local fallback when no holder can
 * be reached.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Pelsara.App.Services;

namespace Pelsara.Tests.AppCore;

public class ReplicationTests
{
    /// <summary>
    /// Only the OS version varies, and it marks which snapshot is current.
    /// </summary>
    private static SystemInfo Info(string os) => new(os, false, "x64", 4, 1, [], true, true, true, true, false, [],
        null, false, null, null, "1.0", "10.0");

    [Fact]
    public async Task Snapshots_apply_in_epoch_and_version_order_and_freshness_marks_change()
    {
        var registry = new TopicRegistry();
        var next = "v2";
        // The refresh delegate returns Info(next), so an invalidation publishes v2.
        var authority = new TopicAuthority<SystemInfo>(TopicNames.SystemInfo,
            (_, _) => ValueTask.FromResult(Info(next)), registry);
        registry.Add(authority);
        var store = new ReplicatedTopicStore();
        registry.SnapshotPublished += s => store.Apply(s);

        authority.Publish(Info("v1")); // before anyone asked for the topic: held by the store
        var old = authority.GetSnapshot();
        var topic = store.GetTopic<SystemInfo>(TopicNames.SystemInfo);
        // The first publish is version 1.
        Assert.Equal(("v1", 1L, TopicFreshness.Live), (topic.Current?.OsVersion, topic.Version, topic.Freshness));
        var changes = new List<(string, TopicFreshness)>();
        topic.Changed += (_, e) => changes.Add((e.Value.OsVersion, e.Freshness));

        // The invalidation publishes v2 at version 2. Re-applying the older v1 snapshot is refused
        // (Apply returns false) and v2 stays current.
        await registry.GetAuthority(TopicNames.SystemInfo).InvalidateAsync(TopicRefreshKind.Local, CancellationToken.None);
        Assert.False(store.Apply(old));
        Assert.Equal(("v2", 2L), (topic.Current?.OsVersion, topic.Version));

        // A restarted holder starts a new epoch at version 1: taken although lower.
        var restarted = new TopicAuthority<SystemInfo>(TopicNames.SystemInfo, (_, _) => default, new TopicRegistry());
        restarted.Publish(Info("v3"));
        Assert.True(store.Apply(restarted.GetSnapshot()));
        Assert.Equal(("v3", 1L), (topic.Current?.OsVersion, topic.Version));

        // The repeated Stale mark adds no entry, so only actual changes of value or freshness
        // reach Changed.
        store.MarkAll(TopicFreshness.Stale);
        store.MarkAll(TopicFreshness.Stale);
        store.MarkAll(TopicFreshness.LocalFallback);
        Assert.Equal([("v2", TopicFreshness.Live), ("v3", TopicFreshness.Live), ("v3", TopicFreshness.Stale),
            ("v3", TopicFreshness.LocalFallback)], changes);

        // GetAsync on a topic with no snapshot yet waits until one is applied under that name.
        var waiting = store.GetTopic<SystemInfo>("other").GetAsync(CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        store.Apply(restarted.GetSnapshot() with { Topic = "other" });
        Assert.Equal("v3", (await waiting).OsVersion);
    }

    [Fact]
    public async Task Without_a_holder_the_topics_degrade_to_local_fallback_and_stay_there()
    {
        var store = new ReplicatedTopicStore();
        var authority = new TopicAuthority<SystemInfo>(TopicNames.SystemInfo, (_, _) => default, new TopicRegistry());
        authority.Publish(Info("v1"));
        store.Apply(authority.GetSnapshot());
        var changes = new List<TopicFreshness>();
        store.GetTopic<SystemInfo>(TopicNames.SystemInfo).Changed += (_, e) => { lock (changes) changes.Add(e.Freshness); };
        var messenger = new WeakReferenceMessenger();
        var connection = new HolderConnection(new UserInfo(Guid.NewGuid().ToString("N"), false, false),
            new PackageInfo("unpacked", "1.0.0"), store, new ClientCallback(store, messenger, new UiDispatch(), NullLogger.Instance),
            new NullHolderLauncher(), NullLogger<HolderConnection>.Instance, messenger);

        // Failed attempts at 0, 1 and 3 s (the third degrades), the fourth at 8 s.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        // RunAsync keeps retrying until the 9 s token cancels it. Changed then records one Stale
        // and one LocalFallback and never returns to Live.
        await connection.RunAsync(stop.Token);
        lock (changes) Assert.Equal([TopicFreshness.Stale, TopicFreshness.LocalFallback], changes);
    }

    [Fact]
    public void The_registry_serves_snapshots_and_refuses_unknown_or_doubled_topics()
    {
        var registry = new TopicRegistry();
        // GetOrAdd calls the factory only for a missing topic. The throwing factory in the next
        // call proves that it is skipped.
        var authority = registry.GetOrAdd<SystemInfo>("a", t => new TopicAuthority<SystemInfo>(t, (_, _) => default, registry));
        Assert.Same(authority, registry.GetOrAdd<SystemInfo>("a", _ => throw new InvalidOperationException()));
        Assert.Same(authority, registry.Get<SystemInfo>("a"));
        // An authority that has never published gives version 0 and a null payload.
        Assert.Equal([new TopicSnapshot("a", ((TopicAuthority<SystemInfo>)authority).Epoch, 0, null!)], registry.GetSnapshots());
        Assert.Throws<KeyNotFoundException>(() => registry.GetAuthority("b"));
        // Adding an authority under a topic that is already registered throws.
        Assert.Throws<InvalidOperationException>(() => registry.Add(authority));
    }
}
