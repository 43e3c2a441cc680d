/*
 * Runs a script in a separate Windows PowerShell 5.1 process through an out-of-process runspace,
 * returning its pipeline output as plain objects. Information, warning, error and progress records
 * are forwarded to the caller's callback as InstallationMessage values while the script runs. Each
 * call creates and disposes its own process, runspace and pipeline, and cancellation is mapped to
 * stopping the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.ViewModels.ViewData.Installations;
using Serilog;

namespace Pelsara.App.Services;

internal class PowershellScriptHost : IPowershellScriptHost
{
    public async Task<object[]> RunScript(
        string script,
        Dictionary<string, object> parameters, Action<InstallationMessage> reportProgress, CancellationToken cancellationToken)
    {
        // Arguments are the requested version, no credential, no initialization script and no
        // 32-bit (WOW64) process.
        using var powerShellProcessInstance =
            new PowerShellProcessInstance(new Version(5, 1), null, null, false);

#pragma warning disable CA1416
        using var processRunSpace = RunspaceFactory.CreateOutOfProcessRunspace(
            new TypeTable(Array.Empty<string>()), powerShellProcessInstance);
#pragma warning restore CA1416

        // The runspace must be open before a PowerShell pipeline can be created on it.
        processRunSpace.Open();

        using var powershell = PowerShell.Create(processRunSpace);
        powershell.AddScript(script);

        foreach (var parameter in parameters)
        {
            powershell.AddParameter(parameter.Key, parameter.Value);
        }

        // Handlers are attached before InvokeAsync so records written early in the script are not
        // missed.
        powershell.Streams.Information.DataAdded += (_, args) =>
        {
            var info = powershell.Streams.Information[args.Index];
            var message = info.ToString();
            // String hash codes are randomized per process in .NET, so these keys only identify
            // messages within one app run.
            var key = (info.TimeGenerated + message).GetHashCode().ToString();

            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = message,
                Type = InstallationMessageType.Message
            });
        };

        powershell.Streams.Warning.DataAdded += (_, args) =>
        {
            var warning = powershell.Streams.Warning[args.Index];
            var message = warning.ToString();
            var key = (warning.FullyQualifiedWarningId + message).GetHashCode().ToString();

            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = message,
                Type = InstallationMessageType.Message
            });
        };

        powershell.Streams.Error.DataAdded += (_, args) =>
        {
            var error = powershell.Streams.Error[args.Index];
            var message = error.ToString();
            var key = (error.FullyQualifiedErrorId + message).GetHashCode().ToString();

            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = message,
                Type = InstallationMessageType.Error
            });
        };

        powershell.Streams.Progress.DataAdded += (_, args) =>
        {
            var progress = powershell.Streams.Progress[args.Index];
            // PercentComplete is turned into a fraction, e.g. 45 becomes 0.45; the unknown value
            // -1 becomes -0.01.
            var percentage = progress.PercentComplete * 1.0 / 100;
            // Each activity keeps one entry that its later records update.
            var key = (progress.ActivityId + progress.Activity).GetHashCode().ToString();

            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = progress.Activity,
                Type = InstallationMessageType.Progress,
                Progress = percentage
            });
        };


        var taskResult = powershell.InvokeAsync();
        // Stop is attempted on cancellation even after the script has written errors.
        var registration = cancellationToken.Register(() =>
        {
            try
            {
                // Errors from Stop are logged instead of escaping from the cancellation callback.
                powershell.Stop();
            }
            catch (Exception exception)
            {
                Log.Logger.Error(exception, "Exception while trying to close powershell script runner.");
            }
        });

        try
        {
            var result = await taskResult;

            // InvokeAsync returns a PSDataCollection<PSObject>; expose plain objects through the
            // IPowershellScriptHost.RunScript contract so consumers don't depend on System.Management.Automation.
            return result.Select(r => (object)r).ToArray();
        }
        finally
        {
            // The registration is disposed before the using declarations dispose the pipeline and
            // runspace, so a late cancellation cannot call Stop on a disposed pipeline.
            await registration.DisposeAsync();
        }
    }
}
