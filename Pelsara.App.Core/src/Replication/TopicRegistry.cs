/*
 * Server-side index of topic authorities, keyed by name in a concurrent dictionary. Add rejects
 * duplicates, GetOrAdd returns an existing entry, and Get and GetAuthority throw for unknown
 * names. NotifyPublished, called by authorities, forwards each snapshot to SnapshotPublished
 * subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pelsara.App.Rpc;

namespace Pelsara.App.Replication;

public sealed class TopicRegistry : ITopicRegistry
{
    private readonly ConcurrentDictionary<string, ITopicAuthority> _authorities = new();

    public event Action<TopicSnapshot>? SnapshotPublished;

    public void Add(ITopicAuthority authority)
    {
        if (!_authorities.TryAdd(authority.Topic, authority))
            throw new InvalidOperationException($"Topic '{authority.Topic}' is already registered.");
    }

    /// <summary>
    /// Under contention the factory may run more than once with only one result kept, and a
    /// mismatched T fails the cast.
    /// </summary>
    public ITopicAuthority<T> GetOrAdd<T>(string topic, Func<string, ITopicAuthority<T>> factory) where T : class
        => (ITopicAuthority<T>)_authorities.GetOrAdd(topic, t => factory(t));

    public ITopicAuthority GetAuthority(string topic)
    {
        if (!_authorities.TryGetValue(topic, out var authority))
            throw new KeyNotFoundException($"Topic '{topic}' is not registered.");
        return authority;
    }

    public ITopicAuthority<T> Get<T>(string topic) where T : class
        => (ITopicAuthority<T>)GetAuthority(topic);

    /// <summary>
    /// Authorities are snapshotted one at a time, so the array is not one consistent moment across
    /// topics.
    /// </summary>
    public TopicSnapshot[] GetSnapshots()
        => _authorities.Values.Select(a => a.GetSnapshot()).ToArray();

    public void NotifyPublished(TopicSnapshot snapshot)
        => SnapshotPublished?.Invoke(snapshot);
}
