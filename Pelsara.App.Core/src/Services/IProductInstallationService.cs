/*
 * Runs install scripts, and downloads a product file and then installs it with a script. Both take
 * an installation state to start from. Progress goes through a function that maps one installation
 * state to another.
 */
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.App.Services;

public interface IProductInstallationService
{
    ValueTask<object?[]> RunInstallScript(InstallationState state, string installationScript,
        Dictionary<string, object?>? parameters, Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken);

    ValueTask DownloadAndInstallProduct(ProductFileInfo productFile, string installationScript,
        InstallationState initialState, Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken);
}
