/*
 * Relaunches the current executable with the /background argument, except for admin users. At most
 * one attempt is allowed in any 60-second window, even when threads call it at the same time.
 */
using System.Diagnostics;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

/// <summary>
/// Starts the background instance on demand (lazy start) when the holder
/// connection is lost. A TickCount64 guard prevents a crash loop from
/// spawning an endless string of instances.
/// </summary>
public sealed class HolderProcessLauncher(UserInfo userInfo, ILogger<HolderProcessLauncher> logger)
    : IHolderLauncher
{
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(60);

    private readonly UserInfo _userInfo = userInfo;
    private readonly ILogger _logger = logger;
    private readonly object _gate = new();
    /// <summary>
    /// long.MinValue marks "never attempted", so the first non-admin call always passes the
    /// interval check.
    /// </summary>
    private long _lastAttempt = long.MinValue;

    public void TryLaunch()
    {
        if (_userInfo.IsAdmin)
            return;

        lock (_gate)
        {
            var now = Environment.TickCount64;
            // For example, an attempt at tick 10000 followed by a call at tick 40000 gives 30000 <
            // 60000, so the second call returns without launching.
            if (_lastAttempt != long.MinValue
                && now - _lastAttempt < MinInterval.TotalMilliseconds)
                return;

            // The time is stored inside the lock and before the launch, so a start that fails or
            // is skipped for a missing path still uses up the window.
            _lastAttempt = now;
        }

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(processPath))
            return;

        try
        {
            _logger.LogInformation("No background instance is running; starting one.");
            var startInfo = new ProcessStartInfo(processPath, "/background")
            {
                UseShellExecute = false
            };
            // Disposing the Process object only releases this handle; the started instance keeps
            // running on its own.
            using var process = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start the background instance");
        }
    }
}
