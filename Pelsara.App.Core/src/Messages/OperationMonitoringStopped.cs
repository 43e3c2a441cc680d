namespace Pelsara.App.Messages;

/// <summary>
/// Sent when operation monitoring stops for a client.
/// </summary>
public record OperationMonitoringStopped(string ClientId);
