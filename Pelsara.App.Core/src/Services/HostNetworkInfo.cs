namespace Pelsara.App.Services;

/// <summary>
/// Detected host network state — the data backing the network preview step.
/// </summary>
/// <param name="Adapters">Network adapters, link-up state, and resolved network.</param>
/// <param name="Switches">Existing Hyper-V virtual switches.</param>
/// <param name="PrimaryNetwork">Network of the primary adapter, or null.</param>
/// <param name="PrimaryGateway">Default gateway of the primary adapter, or null.</param>
public record HostNetworkInfo(
    IReadOnlyList<HostAdapter> Adapters,
    IReadOnlyList<HyperVSwitch> Switches,
    string? PrimaryNetwork,
    string? PrimaryGateway);
