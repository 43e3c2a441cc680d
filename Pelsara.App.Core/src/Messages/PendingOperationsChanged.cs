namespace Pelsara.App.Messages;

/// <summary>
/// Sent when pending operations for a client have changed.
/// </summary>
public record PendingOperationsChanged(string ClientId);
