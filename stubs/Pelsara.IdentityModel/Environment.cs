// Replaces the Pelsara.IdentityModel package (a stand-in written for this repo).
using System.Diagnostics;

namespace Pelsara.IdentityModel.Clients;

public interface IEnvironment
{
    bool IsWindowsAdminUser { get; }
    bool IsProcessRunning(string processName, int processId);
    /// <summary>Root folder of the client configuration stores.</summary>
    string ConfigurationRoot { get; }
}

public class DefaultEnvironment : IEnvironment
{
    public const string ConfigDirVariable = "PELSARA_CONFIG_DIR";

    public virtual bool IsWindowsAdminUser => Environment.IsPrivilegedProcess;

    public virtual string ConfigurationRoot =>
        Environment.GetEnvironmentVariable(ConfigDirVariable) is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelsara", "config");

    public virtual bool IsProcessRunning(string processName, int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
