namespace Pelsara.App.Messages;

/// <summary>
/// An application-wide event; Payload carries the StartupAppState for Restart and Elevate.
/// </summary>
public class ApplicationMessage
{
    public ApplicationMessageType Type { get; init; }
    public object? Payload { get; init; }
}
