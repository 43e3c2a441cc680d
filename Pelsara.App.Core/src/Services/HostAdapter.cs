namespace Pelsara.App.Services;

/// <summary>
/// A network adapter detected on the host.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="Kind">Classification of the adapter.</param>
/// <param name="LinkUp">True when the adapter is up.</param>
/// <param name="Network">Resolved network CIDR, or null when not determinable.</param>
/// <param name="Gateway">Default gateway / router IP, or null when not determinable.</param>
public record HostAdapter(string Name, string Kind, bool LinkUp, string? Network, string? Gateway);
