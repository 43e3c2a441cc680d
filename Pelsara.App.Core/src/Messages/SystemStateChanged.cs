namespace Pelsara.App.Messages;

/// <summary>
/// Message sent when shared system state changes.
/// </summary>
public sealed record SystemStateChanged(string Topic);
