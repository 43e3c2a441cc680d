namespace Pelsara.App.Services;

/// <summary>
/// An existing Hyper-V virtual switch detected on the host.
/// </summary>
/// <param name="Name">The switch name as reported by Hyper-V.</param>
public record HyperVSwitch(string Name);
