/*
 * Builds the PowerShell prelude that imports the module shipped beside the application and routes
 * events coming back from scripts. SetPipeName must be called before
 * GenerateModuleInitializationScript for the pipe setup line to be emitted. ProcessPowerShellEvent
 * tells the operation monitor to track or refresh operations, then rebroadcasts every event
 * through the messenger. Errors while processing are logged, not thrown.
 */
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class PowerShellEventService(
    ILogger<PowerShellEventService> logger,
    IMessenger messenger,
    IOperationMonitorService operationMonitorService)
    : IPowerShellEventService
{
    public string PipeName { get; private set; }

    public void SetPipeName(string pipeName)
    {
        PipeName = pipeName;
    }

    public string GenerateModuleInitializationScript()
    {
        var script = new StringBuilder();
        var modulePath = GetPelsaraAppModulePath();

        script.AppendLine("try {");
        // Single quotes are doubled so a path containing an apostrophe stays a valid PowerShell
        // literal, e.g. C:\Bob's\ becomes C:\Bob''s\.
        script.AppendLine($"    Import-Module '{EscapeSingleQuoted(modulePath)}' -Force -ErrorAction Stop");

        if (!string.IsNullOrEmpty(PipeName))
        {
            // The emitted line relies on a $credentials variable already defined in the scope that
            // runs the script.
            script.AppendLine($"    Initialize-PelsaraAppPipe -PipeName '{EscapeSingleQuoted(PipeName)}' -Credentials $credentials");

        }

        script.AppendLine("} catch {");
        script.AppendLine("    Write-Error \"PelsaraApp module import failed: $($_.Exception.Message)\"");
        // Rethrowing stops the script, so later commands never run without the module loaded.
        script.AppendLine("    throw");
        script.AppendLine("}");
        script.AppendLine();

        return script.ToString();

    }

    public void ProcessPowerShellEvent(string eventType, object eventPayload)
    {
        try
        {
            logger.LogDebug("PowerShell event: Publishing {EventType} event", eventType);

            // Only these two event types with a payload of the matching record type reach the
            // monitor; anything else skips the switch but is still sent below.
            switch (eventType)
            {
                case "OperationStarted"
                    when eventPayload is OperationStartedEvent startEvent:
                    operationMonitorService.TrackOperation(
                        startEvent.OperationId,
                        startEvent.CredentialsId);
                    break;
                case "OperationCompleted" 
                    when eventPayload is OperationCompletedEvent stopEvent:
                    operationMonitorService.RefreshOperation(
                        stopEvent.OperationId,
                        stopEvent.CredentialsId);
                    break;
            }

            // Send typed event via messenger
            var message = new PowerShellEventMessage(eventType, eventPayload);
            messenger.Send(message);
            logger.LogDebug("PowerShell event: {EventType} event sent via messenger", eventType);
        }
        catch (Exception ex)
        {
            // Failures from the monitor or messenger recipients are swallowed here, so the caller
            // never sees them.
            logger.LogError(ex, "PowerShell event: Error publishing event '{EventType}'", eventType);
        }

    }

    private static string GetPelsaraAppModulePath()
    {
        // Look for PelsaraApp module in the application's PowerShell directory
        return Path.Combine(AppContext.BaseDirectory, "PowerShell", "PelsaraApp.psm1");

    }

    private static string EscapeSingleQuoted(string value)
    {
        // A null value is returned as null rather than throwing.
        return value?.Replace("'", "''");
    }

}

public class PowerShellLaunchOptions
{
    public string ScriptPath { get; set; }
    public bool KeepWindowOpen { get; set; }
    public bool RequireElevation { get; set; }
    public string WorkingDirectory { get; set; }

}
