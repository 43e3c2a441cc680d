namespace Pelsara.App.Messages;

/// <summary>
/// Sent when the sign-in status or the signed-in account changes.
/// </summary>
public record AccountChanged;
