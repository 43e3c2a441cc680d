/*
 * Keeps client sessions by id, each with a callback and a disconnect action, and broadcasts
 * install mode.
 */
namespace Pelsara.App.Rpc;

public interface IHolderBroadcaster
{
    void AddSession(Guid id, IHolderClientCallback callback, Action disconnect);
    void RemoveSession(Guid id);
    Task BroadcastInstallModeAsync(bool installing);
}
