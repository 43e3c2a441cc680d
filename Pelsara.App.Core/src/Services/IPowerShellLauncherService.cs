using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Pelsara.App.Services
{
    /// <summary>
    /// Service interface for launching PowerShell processes with optimal settings
    /// </summary>
    public interface IPowerShellLauncherService
    {
        /// <summary>
        /// Launch a PowerShell process with the specified options
        /// </summary>
        /// <param name="options">PowerShell launch configuration options</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The launched PowerShell process</returns>
        ValueTask<Process> Launch(
            PowerShellLaunchOptions options,
            CancellationToken cancellationToken = default);
    }
}
