/*
 * Positional immutable record whose equality compares the adapter list by reference.
 */
namespace Pelsara.App.Services;

public record ProviderSummary(
    string Name,
    string Type,
    string BridgeName,
    string SwitchName,
    IReadOnlyList<string> Adapters,
    string PrimaryCidr,
    int SubnetCount);
