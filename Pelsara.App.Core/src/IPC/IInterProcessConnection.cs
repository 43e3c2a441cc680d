/*
 * Contract for one pipe connection: Init performs a handshake before use, then each request/reply
 * exchange is matched by message name.
 */
namespace Pelsara.App.IPC;

public interface IInterProcessConnection : IDisposable
{
    ValueTask<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse, TIn request, CancellationToken cancellation);
    bool IsConnected { get; }
    string Id { get; }
    ValueTask<bool> Init(CancellationToken cancellationToken);
}
