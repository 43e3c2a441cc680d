/*
 * Builds a SystemInfo from WMI queries, registry keys, network interfaces and file lookups, and
 * keeps the latest result in _systemInfo. UpdateSystemInformation is the only path that collects,
 * and it lets one caller in at a time. GetCachedSystemInfo falls back to it when nothing is cached
 * yet. Every probe fails softly: a failed WMI query yields null and the fields read from it take
 * defaults. A PendingRestart set on the service is folded into the next collected result.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Windows.Networking.Connectivity;

namespace Pelsara.App.Services;

/// <summary>
/// Collects the facts of this machine. The last result is cached; SetSystemInfo replaces it with
/// facts collected elsewhere (the background instance).
/// </summary>
public class SystemInfoService : ISystemInfoService
{
    private readonly PackageInfo _packageInfo;
    private readonly ILogger _logger;
    /// <summary>
    /// Allows one collection at a time. A second caller waits and then collects again instead of
    /// reusing the first result.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private SystemInfo? _systemInfo;

    public SystemInfoService(PackageInfo packageInfo, ILogger logger)
    {
        _packageInfo = packageInfo;
        _logger = logger;
    }

    public bool PendingRestart { get; set; }

    /// <summary>
    /// With an empty cache this runs a full collection, so two early callers collect one after the
    /// other.
    /// </summary>
    public async ValueTask<SystemInfo> GetCachedSystemInfo(CancellationToken cancellationToken)
        => _systemInfo ?? await UpdateSystemInformation(cancellationToken);

    public async ValueTask<SystemInfo> UpdateSystemInformation(CancellationToken cancellationToken)
    {
        // Awaited before the try, so Release in finally only runs after the lock was taken.
        await _updateLock.WaitAsync(cancellationToken);
        try
        {
            // WMI queries block, so collecting runs off the caller's thread.
            _systemInfo = await Task.Run(Collect, cancellationToken);
            return _systemInfo;
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Writes without taking the lock, so an update already running will overwrite this value when
    /// it finishes.
    /// </summary>
    public void SetSystemInfo(SystemInfo systemInfo) => _systemInfo = systemInfo;

    public bool HasInternetConnection()
    {
        try
        {
            // A null profile makes the comparison false, so the method returns false. Only an
            // exception leads to the GetIsNetworkAvailable fallback.
            return NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel()
                   == NetworkConnectivityLevel.InternetAccess;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the connection profile");
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    private SystemInfo Collect()
    {
        // Each query yields its first row or null, and the reads below use null checks, so a
        // failed query gives defaults rather than an error.
        var os = Query("SELECT Caption, OperatingSystemSKU, TotalVisibleMemorySize FROM Win32_OperatingSystem");
        var computer = Query("SELECT HypervisorPresent FROM Win32_ComputerSystem");
        var processor = Query("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor");

        var caption = os?["Caption"]?.ToString() ?? Environment.OSVersion.VersionString;
        // SKUs 98-101 are the Home editions (N, single language, China, plain).
        var isHome = Convert.ToInt32(os?["OperatingSystemSKU"] ?? 0) is >= 98 and <= 101;
        // Only a boxed true counts; a null row or a missing value gives false.
        var hypervisorPresent = computer?["HypervisorPresent"] is true;
        // A flag set on the service stays in effect. The registry check can only add a restart,
        // never clear one.
        var pendingRestart = PendingRestart || RestartRequired();

        return new SystemInfo(
            caption,
            isHome,
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Environment.ProcessorCount,
            Convert.ToInt64(os?["TotalVisibleMemorySize"] ?? 0L) * 1024,
            InstalledApps(),
            hypervisorPresent || processor?["VirtualizationFirmwareEnabled"] is true,
            FeatureInstalled("Microsoft-Hyper-V-Hypervisor"),
            FeatureInstalled("Microsoft-Hyper-V-Management-PowerShell"),
            HasInternetConnection(),
            pendingRestart,
            NetworksV4(),
            VcRuntimeVersion(),
            PelsaraZeroStatus.IsRunning(_logger),
            FilePathHelper.GetFullPathFromWindows("pwsh.exe"),
            FilePathHelper.GetFullPathFromWindows("wt.exe"),
            _packageInfo.Version ?? "",
            Environment.OSVersion.Version.ToString());
    }

    private ManagementBaseObject? Query(string query)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            // Only the first instance is returned, so on machines with several processors only the
            // first is read.
            return searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI query failed: {query}", query);
            return null;
        }
    }

    private bool FeatureInstalled(string name)
        // InstallState 1 means enabled.
        => Query($"SELECT InstallState FROM Win32_OptionalFeature WHERE Name = '{name}'")?["InstallState"]
            is uint state && state == 1;

    /// <summary>
    /// The products found where ProductInfoService looks for them, named "product-component".
    /// </summary>
    private static string[] InstalledApps()
    {
        // A product counts when FilePathHelper resolves pelsara-NAME.exe, or when the file exists
        // under the special folder at pelsara\NAME\bin. For example, pelsara-zero.exe found under
        // ProgramFiles adds "pelsara-zero".
        return new[] { ("zero", Environment.SpecialFolder.ProgramFiles),
                ("packer", Environment.SpecialFolder.LocalApplicationData) }
            .Where(c =>
            {
                var exeName = $"pelsara-{c.Item1}.exe";
                return FilePathHelper.GetFullPathFromWindows(exeName) != null
                       || File.Exists(Path.Combine(Environment.GetFolderPath(c.Item2), "pelsara", c.Item1, "bin",
                           exeName));
            })
            .Select(c => $"pelsara-{c.Item1}")
            .ToArray();
    }

    /// <summary>
    /// Either key existing is enough. Their values are not read, and each opened key is disposed.
    /// </summary>
    private static bool RestartRequired()
    {
        using var cbs = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var wu = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        return cbs != null || wu != null;
    }

    private static string[] NetworksV4()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => IPNetwork2.Parse(a.Address.ToString(), (byte)a.PrefixLength).ToString())
            .Distinct()
            .ToArray();
    }

    private static Version? VcRuntimeVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        // The Installed value must be an int equal to 1; a missing key or any other value gives
        // null.
        if (key?.GetValue("Installed") is not int installed || installed != 1)
            return null;
        // Major, Minor, Bld and Rbld become the four version parts in that order, and a missing
        // value becomes 0.
        return new Version((int)(key.GetValue("Major") ?? 0), (int)(key.GetValue("Minor") ?? 0),
            (int)(key.GetValue("Bld") ?? 0), (int)(key.GetValue("Rbld") ?? 0));
    }
}
