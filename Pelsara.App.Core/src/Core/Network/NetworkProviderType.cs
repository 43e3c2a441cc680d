namespace Pelsara.App.Core.Network;

/// <summary>
/// In YAML: nat_overlay, overlay, flat.
/// </summary>
public enum NetworkProviderType
{
    NatOverlay,
    Overlay,
    Flat
}
