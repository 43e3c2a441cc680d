/*
 * A connection that runs until stopped and exposes its state, change events and a proxy that may
 * be null.
 */
namespace Pelsara.App.Rpc;

public interface IHolderConnection
{
    HolderConnectionState State { get; }
    event EventHandler<HolderConnectionState>? StateChanged;
    IHolderRpc? Proxy { get; }
    Task RunAsync(CancellationToken stopToken);
}
