/*
 * Adds caching to two environment checks inherited from DefaultEnvironment. The admin check is
 * computed once per instance. For non-admin users, process lookups run as a WMI query whose answer
 * is cached for ten seconds; only that query path stores a result.
 */
using System;
using System.Management;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class ClientEnvironment(ILogger logger, IMemoryCache cache) : DefaultEnvironment
{
    /// <summary>
    /// Null until the first read, after which it holds the base result for the life of the
    /// instance.
    /// </summary>
    private bool? _isAdminUser;

    public override bool IsWindowsAdminUser
    {
        get
        {
            if (_isAdminUser.HasValue)
                return _isAdminUser.Value;

            _isAdminUser = base.IsWindowsAdminUser;
            return _isAdminUser.GetValueOrDefault();
        }
    }

    public override bool IsProcessRunning(string processName, int processId)
    {
        var cacheKey = $"{processName}:{processId}";
        if (cache.TryGetValue(cacheKey, out object? value) && value != null)
            return (bool)value;

        try
        {
            if (IsWindowsAdminUser)
                return base.IsProcessRunning(processName, processId);

            // Escapes backslashes and single quotes so the name fits inside the quoted WQL
            // literal. The query appends .exe, so "app" with id 42 matches Name = 'app.exe' AND
            // ProcessId = 42.
            var escapedProcessName = processName?.Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new ManagementObjectSearcher(
                $"SELECT ProcessId FROM Win32_Process WHERE Name = '{escapedProcessName}.exe' AND ProcessId = {processId}");
            using var results = searcher.Get();
            var result = results.Count > 0;
            cache.Set(cacheKey, result, DateTimeOffset.Now.AddSeconds(10));
            return result;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to lookup process state in client environment.");
        }

        return false;
    }
}
