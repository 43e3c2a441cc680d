/*
 * Contract for borrowing connections, returning them for reuse, and checking whether the server
 * process is running.
 */
namespace Pelsara.App.IPC;

public interface IInterProcessConnectionPool
{
    ValueTask<IInterProcessConnection> OpenConnection(CancellationToken cancellationToken);
    void ReleaseConnection(IInterProcessConnection connection);
    bool IsServerAlive();
}
