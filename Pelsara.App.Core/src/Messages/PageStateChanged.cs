namespace Pelsara.App.Messages;

/// <summary>
/// Broadcast when any page state changes that affects navigation state.
/// </summary>
public record PageStateChanged;
