/*
 * Unpacks installers embedded as manifest resources into a new randomly named temp folder and runs
 * them, one per method. Both methods close the copied file before starting the process, since the
 * streams are disposed when their block ends. WebView2 setup runs through the shell with its own
 * window and throws on a nonzero exit. The VC runtime setup runs hidden with "/quiet /norestart",
 * its folder is then deleted, and its exit code is returned unchecked.
 */
using System.Diagnostics;

namespace Pelsara.App.Dependencies;

public static class DependencyInstaller
{
    public static async Task StartWebView2Installer()
    {
        // A random name used as a folder gives each call its own directory, so the fixed setup
        // file name does not clash between calls.
        var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tempPath);
        
        var tempFile = Path.Combine(tempPath, "MicrosoftEdgeWebview2Setup.exe");

        await using (var resource = typeof(DependencyInstaller).Assembly.GetManifestResourceStream(
                         "Pelsara.App.Dependencies.Resources.MicrosoftEdgeWebview2Setup.exe"))
        {
            // GetManifestResourceStream yields null when no resource of that exact name is
            // embedded.
            if (resource == null)
                throw new FileNotFoundException(
                    "Resource not found: Pelsara.App.Dependencies.Resources.MicrosoftEdgeWebview2Setup.exe");

            await using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write);
            await resource.CopyToAsync(fileStream);
        }

        // The file is closed by now. This returns once the installer has ended, throws when it
        // failed, and leaves the file behind.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = tempFile,
                RedirectStandardOutput = false,
                UseShellExecute = true,
                CreateNoWindow = false
            }
        };
        process.Start();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"WebView2 setup failed with exit code {process.ExitCode}");
    }

    /// <summary>
    /// Returns the raw exit code and does not throw on failure, so the caller decides which codes
    /// count as success.
    /// </summary>
    public static async Task<int> InstallVcRuntime()
    {
        var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tempPath);
        
        var tempFile = Path.Combine(tempPath, "VC_redist.x64.exe");

        await using (var resource = typeof(DependencyInstaller).Assembly.GetManifestResourceStream(
            "Pelsara.App.Dependencies.Resources.VC_redist.x64.exe"))
        {
            if (resource == null)
                throw new FileNotFoundException(
                    "Resource not found: Pelsara.App.Dependencies.Resources.VC_redist.x64.exe");

            await using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write);
            await resource.CopyToAsync(fileStream);
        }

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = tempFile,
                Arguments = "/quiet /norestart",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = tempPath
            }
        };
        process.Start();
        await process.WaitForExitAsync();
        try
        {
            // A failed delete is ignored, so the exit code is still returned.
            Directory.Delete(tempPath, true);
        }
        catch
        {
            // ignore
        }
        return process.ExitCode;
    }
}
