using Pelsara.App.Replication;

namespace Pelsara.App.Rpc;

/// <summary>No-op <see cref="IHolderConnection"/> for surfaces that only consume replicated topics.</summary>
public sealed class NullHolderConnection : IHolderConnection
{
    /// <summary>
    /// This always reports Disconnected, and the event accessors drop handlers, so no change is
    /// ever raised.
    /// </summary>
    public HolderConnectionState State => HolderConnectionState.Disconnected;
    public IHolderRpc? Proxy => null;

    public event EventHandler<HolderConnectionState>? StateChanged { add { } remove { } }

    /// <summary>
    /// This completes at once; nothing connects, so Proxy stays null.
    /// </summary>
    public Task RunAsync(CancellationToken stopToken) => Task.CompletedTask;
}
