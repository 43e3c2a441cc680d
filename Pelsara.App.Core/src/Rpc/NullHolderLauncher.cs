namespace Pelsara.App.Rpc;

/// <summary>No-op launcher for tests and surfaces that handle launching themselves.</summary>
public sealed class NullHolderLauncher : IHolderLauncher
{
    /// <summary>
    /// This does nothing, so the connection loop relies on the holder already running.
    /// </summary>
    public void TryLaunch() { }
}
