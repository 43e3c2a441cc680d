/*
 * Covers the operation monitor. It tracks operation ids per connection key, moves them from
 * pending to completed, cancels and clears them, and sends a messenger notification for each
 * change. The second test gives a separate monitor, on its own messenger, the holder role with
 * OperationsTopicPublisher and a TopicRegistry, and forwards its snapshots by hand into a
 * ReplicatedTopicStore. TopicOperationMonitorService then reads completed operations from that
 * store, but with a NullHolderConnection it tracks new operations itself.
 */
using System.Text.Json;
using Azure;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Pelsara.App.Services;

namespace Pelsara.Tests.AppCore;

public class OperationTests
{
    [Fact]
    public async Task Tracked_operations_go_from_pending_to_completed_are_cleared_and_a_running_one_is_cancelled()
    {
        using var h = new AppHarness();
        var key = await h.Connect();
        var genes = h.Factory().CreateGenesClient();
        // Two cleanups: one is refreshed explicitly, and the other is left to the periodic poll.
        var polled = (await genes.CleanupAsync()).Value;
        var ticked = (await genes.CleanupAsync()).Value;
        var seenPending = new List<string>();
        var completedChanges = 0;
        h.Messenger.Register<AppHarness, PendingOperationsChanged>(h, (_, m) =>
        {
            // The lock and Interlocked guard against notifications that arrive off the test
            // thread. The handler collects the ids that are pending at each notification.
            lock (seenPending) seenPending.AddRange(h.Monitor.GetPendingOperations(m.ClientId).Select(o => o.Id));
        });
        h.Messenger.Register<AppHarness, CompletedOperationsChanged>(h, (_, _) => Interlocked.Increment(ref completedChanges));

        h.Monitor.TrackOperation(polled.Id, key);
        h.Monitor.TrackOperation(ticked.Id, key);
        // RefreshOperation asks for this operation's status at once instead of waiting for the
        // poll.
        h.Monitor.RefreshOperation(polled.Id, key);
        var first = await h.Completed(polled.Id);
        Assert.True(first.Success);
        Assert.Contains(polled.Id, seenPending);
        Assert.Equal((key, "Completed"), (first.Operation.CredentialsId, first.Operation.Status));
        Assert.True((await h.Completed(ticked.Id)).Success); // the 2 s poll
        Assert.Empty(h.Monitor.GetPendingOperations(key));
        // Order() makes the comparison independent of completion order.
        Assert.Equal(new[] { polled.Id, ticked.Id }.Order(), h.Monitor.GetCompletedOperations(key).Select(o => o.Id).Order());

        // Cancelling an operation that has ended raises the server's bad request, and its message
        // says the operation already ended.
        var refused = await Assert.ThrowsAsync<RequestFailedException>(() => h.Monitor.CancelOperation(polled.Id, key));
        Assert.Contains("already ended", refused.TryGetBadRequestMessage());
        // For a key with no credentials, the cancel is expected to return without throwing.
        await h.Monitor.CancelOperation(polled.Id, "default;unknown");

        // A still-running operation ends Cancelled.
        var cancelled = (await genes.CleanupAsync()).Value;
        // The cancel is sent before tracking starts. The tracked operation is then expected to end
        // Cancelled, with Success false.
        await h.Monitor.CancelOperation(cancelled.Id, key);
        h.Monitor.TrackOperation(cancelled.Id, key);
        var end = await h.Completed(cancelled.Id);
        Assert.Equal((false, "Cancelled"), (end.Success, end.Operation.Status));

        // Clearing raises exactly one CompletedOperationsChanged.
        var before = completedChanges;
        h.Monitor.ClearCompletedOperations(key);
        Assert.Empty(h.Monitor.GetCompletedOperations(key));
        Assert.Equal(before + 1, completedChanges);
    }

    [Fact]
    public async Task The_holder_publishes_operations_the_foreground_reads_them_and_tracks_locally_without_a_holder()
    {
        using var h = new AppHarness();
        var key = await h.Connect();
        // The holder side gets its own messenger and monitor, so its notifications stay off
        // h.Messenger.
        var holderBus = new WeakReferenceMessenger();
        using var holderMonitor = h.NewMonitor(holderBus);
        var registry = new TopicRegistry();
        var publisher = new OperationsTopicPublisher(registry, holderMonitor, holderBus, NullLogger.Instance);
        publisher.Initialize();
        var store = new ReplicatedTopicStore();
        var genes = h.Factory().CreateGenesClient();
        var held = (await genes.CleanupAsync()).Value;
        // RunContinuationsAsynchronously keeps the awaiting test from continuing inside the
        // SnapshotPublished handler.
        var published = new TaskCompletionSource<TopicSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Forward(TopicSnapshot s)
        {
            store.Apply(s); // as ClientCallback does in the foreground
            // Only a snapshot whose completed list contains held ends the wait.
            if (JsonSerializer.Deserialize<OperationsSnapshot>(s.PayloadJson)!.Completed.Any(o => o.Id == held.Id))
                published.TrySetResult(s);
        }
        registry.SnapshotPublished += Forward;

        holderMonitor.TrackOperation(held.Id, key);
        var snapshot = await published.Task.WaitAsync(TimeSpan.FromSeconds(20));
        registry.SnapshotPublished -= Forward;
        Assert.Equal(TopicNames.Operations(key), snapshot.Topic);
        // EnsureTopic returns the same authority that the registry holds for the topic.
        Assert.Same(registry.GetAuthority(snapshot.Topic), publisher.EnsureTopic(key));
        Assert.Equal(snapshot.Version, registry.GetAuthority(snapshot.Topic).GetSnapshot().Version);

        // The foreground monitor never tracked held, yet it reads held from the store.
        var foreground = new TopicOperationMonitorService(h.Monitor, store, new NullHolderConnection(), h.Messenger,
            new UiDispatch(), NullLogger.Instance);
        Assert.Equal([held.Id], foreground.GetCompletedOperations(key).Select(o => o.Id));
        var local = (await genes.CleanupAsync()).Value;
        foreground.TrackOperation(local.Id, key);
        Assert.True((await h.Completed(local.Id)).Success);
        Assert.Equal(new[] { held.Id, local.Id }.Order(), foreground.GetCompletedOperations(key).Select(o => o.Id).Order());
        Assert.Empty(foreground.GetPendingOperations(key));
    }
}
