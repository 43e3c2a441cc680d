/*
 * Builds per-user, per-package names for the holder's pipe and mutex, both versioned by the
 * protocol number, and detects a running holder by whether its named mutex exists.
 */
using Pelsara.App.Services;

namespace Pelsara.App.Rpc;

/// <summary>Shared identity of the per-user holder process and its named pipe/mutex.</summary>
public static class HolderEndpoint
{
    /// <summary>
    /// Changing this changes both names, so a client and holder on different versions never find
    /// each other.
    /// </summary>
    public const int ProtocolVersion = 1;

    public static string PipeName(PackageInfo package, UserInfo user)
        => $"pelsara-app-rpc/v{ProtocolVersion}/{package.PackageFamily}/{RequireSid(user)}";

    public static string MutexName(PackageInfo package, UserInfo user)
        => $"pelsara-app-holder/v{ProtocolVersion}/{package.PackageFamily}/{RequireSid(user)}";

    public static bool IsHolderAlive(PackageInfo package, UserInfo user)
    {
        // Opening the mutex does not acquire it. The handle is released at once, because existence
        // alone is the signal.
        if (!System.Threading.Mutex.TryOpenExisting(MutexName(package, user), out var existing))
            return false;

        existing.Dispose();
        return true;
    }

    /// <summary>
    /// A missing Sid throws, so no name or alive check works without a user id.
    /// </summary>
    private static string RequireSid(UserInfo user) => user.Sid ?? throw new InvalidOperationException("User id missing");
}
