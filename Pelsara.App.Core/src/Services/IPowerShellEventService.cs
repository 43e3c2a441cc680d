namespace Pelsara.App.Services;

/// <summary>
/// Service interface for publishing PowerShell events to the frontend via SSE.
/// </summary>
public interface IPowerShellEventService
{
    /// <summary>
    /// Set the instance-specific pipe name for this pelsara instance
    /// </summary>
    /// <param name="pipeName">Instance-specific pipe name</param>
    void SetPipeName(string pipeName);
    
    /// <summary>
    /// Generate the PowerShell initialization script for module setup
    /// </summary>
    /// <returns>PowerShell script that imports the pelsara module and sets up event handling</returns>
    string GenerateModuleInitializationScript();
    
    /// <summary>
    /// Process a PowerShell event received via named pipe.
    /// </summary>
    /// <param name="eventType">Type of event</param>
    /// <param name="eventPayload">Event data payload</param>
    void ProcessPowerShellEvent(string eventType, object eventPayload);
}
