using CommunityToolkit.Mvvm.Messaging;

using Pelsara.App.Messages;

using Pelsara.App.Replication;

using Microsoft.Extensions.Logging;

namespace Pelsara.App.Rpc;

/// <summary>
/// Dispatches pushes from the holder to their destinations: push payloads go to the app's
/// replicated-topic store, which caches them and notifies the bound view model; the install-mode
/// push flows through the message bus.
/// </summary>
public sealed class ClientCallback(
    ReplicatedTopicStore store,
    IMessenger messenger,
    UiDispatch uiDispatch,
    ILogger logger) : IHolderClientCallback
{
    /// <summary>
    /// Completes synchronously; the store does the caching and the view-model notification.
    /// </summary>
    public Task OnTopicChangedAsync(TopicSnapshot snapshot)
    {
        logger.LogTrace("Received push for topic {topic} (version {version})", snapshot.Topic, snapshot.Version);

        store.Apply(snapshot);
        return Task.CompletedTask;
    }

    public Task OnInstallModeChangedAsync(bool installing)
    {
        logger.LogTrace("Received install-mode push: {installing}", installing);

        // Relayed by the holder on an install-mode transition so this app client doesn't have
        // to poll.
        uiDispatch.Invoke(() => messenger.Send(new InstallationModeMessage(installing, true)));
        return Task.CompletedTask;
    }
}
