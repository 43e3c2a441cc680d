namespace Pelsara.App.Messages;

/// <summary>
/// Broadcast when virtual disk data changes.
/// </summary>
public record VirtualDisksChanged(bool Loading);
