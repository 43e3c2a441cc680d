/*
 * Decides whether pelsara-zero is running by reading a JSON lock file at a fixed path and
 * confirming its recorded process id against live processes. Missing files, missing or invalid ids
 * and any exception all give null. IsRunning and GetRunningExePath both build on
 * GetRunningProcessId.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Reports pelsara-zero as running only when the lock file names a process id that belongs to a live
/// pelsara-zero process; any failure yields null.
/// </summary>
public static class PelsaraZeroStatus
{
    private const string LockFilePath = @"C:\ProgramData\pelsara\zero\.lock";
    private const string ProcessName = "pelsara-zero";

    public static int? GetRunningProcessId(ILogger? log = null)
    {
        if (!File.Exists(LockFilePath))
        {
            log?.LogTrace("pelsara-zero lock file not found, service is not running");
            return null;
        }

        try
        {
            // Shared read/write access lets the file be read while its owner still holds it open.
            using var fileStream = new FileStream(LockFilePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream, System.Text.Encoding.UTF8);
            var content = reader.ReadToEnd();

            using var doc = JsonDocument.Parse(content);
            if (!doc.RootElement.TryGetProperty("processId", out var pidElement))
            {
                log?.LogWarning("Could not find processId in pelsara-zero lock file");
                return null;
            }

            // A non-integer processId throws here and is turned into null by the catch below.
            var pid = pidElement.GetInt32();

            // Both name and id must match, so a stale lock whose id now belongs to another program
            // gives null.
            var running = System.Diagnostics.Process.GetProcessesByName(ProcessName)
                .Any(process => process.Id == pid);

            log?.LogTrace("pelsara-zero running check for PID {pid}: {running}", pid, running);
            return running ? pid : null;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Error checking pelsara-zero status");
            return null;
        }
    }

    public static bool IsRunning(ILogger? log = null) => GetRunningProcessId(log) is not null;

    /// <summary>
    /// Looks up the running id again, then opens that process; returns null if it has exited since
    /// or its module cannot be read.
    /// </summary>
    public static string? GetRunningExePath(ILogger? log = null)
    {
        var pid = GetRunningProcessId(log);
        if (pid is null)
            return null;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid.Value);
            return process.MainModule?.FileName;
        }
        catch (Exception ex)
        {
            log?.LogDebug(ex, "Could not read the pelsara-zero executable path (requires elevation)");
            return null;
        }
    }
}
