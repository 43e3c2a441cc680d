/*
 * Tries to launch the holder; the call gives back no result.
 */
namespace Pelsara.App.Rpc;

public interface IHolderLauncher
{
    void TryLaunch();
}
