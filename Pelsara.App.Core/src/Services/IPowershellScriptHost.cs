/*
 * Runs a script with named parameters, reporting installation messages during the run and
 * returning the output objects.
 */
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.App.Services;

public interface IPowershellScriptHost
{
    Task<object[]> RunScript(string script, Dictionary<string, object> parameters,
        Action<InstallationMessage> reportProgress, CancellationToken cancellationToken);
}
