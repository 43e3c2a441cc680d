/*
 * Wraps the YAML serializer for network provider configurations and turns its output into results
 * for display. Validate reports parse errors or validation issues as plain strings, and
 * ParseSummaries condenses each provider into a ProviderSummary, both reading the same YAML that
 * Deserialize and Serialize pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelsara.App.Core.Network;
using LanguageExt;
using Dbosoft.Functional.Validations;

namespace Pelsara.App.Services;

public class ProviderConfigService : IProviderConfigService
{
    public NetworkProvidersConfiguration Deserialize(string yaml)
        => NetworkProvidersConfigYamlSerializer.Deserialize(yaml);

    public string Serialize(NetworkProvidersConfiguration config)
        => NetworkProvidersConfigYamlSerializer.Serialize(config);

    public ProviderConfigValidationResult Validate(string yaml)
    {
        // Parse first; YAML parse failures surface as a single issue without
        // requiring the validation pipeline to deal with deserializer errors.
        NetworkProvidersConfiguration config;
        try
        {
            config = NetworkProvidersConfigYamlSerializer.Deserialize(yaml);
        }
        catch (Exception ex)
        {
            return new ProviderConfigValidationResult(false, [ex.Message]);
        }

        var validation = NetworkProvidersConfigValidations.ValidateNetworkProvidersConfig(config);
        // Success yields an empty issue list; each failure issue becomes one string through
        // FormatIssue.
        return validation.Match(
            Succ: _ => new ProviderConfigValidationResult(true, Array.Empty<string>()),
            Fail: (Seq<ValidationIssue> issues) => new ProviderConfigValidationResult(
                false,
                issues.Map(FormatIssue).ToArray()));
    }

    public IReadOnlyList<ProviderSummary> ParseSummaries(string yaml)
    {
        // Blank input and any deserialization failure both give an empty list, so callers cannot
        // tell either apart from a configuration with no providers.
        if (string.IsNullOrWhiteSpace(yaml))
            return Array.Empty<ProviderSummary>();
        try
        {
            var config = NetworkProvidersConfigYamlSerializer.Deserialize(yaml);
            // Null collections count as empty: PrimaryCidr is the first subnet's network or null,
            // and SubnetCount is 0 when there are no subnets.
            return (config.NetworkProviders ?? Array.Empty<NetworkProvider>())
                .Select(p => new ProviderSummary(
                    Name: p.Name,
                    Type: ToYamlType(p.Type),
                    BridgeName: p.BridgeName,
                    SwitchName: p.SwitchName,
                    Adapters: p.Adapters ?? Array.Empty<string>(),
                    PrimaryCidr: (p.Subnets ?? Array.Empty<NetworkProviderSubnet>())
                        .FirstOrDefault()?.Network,
                    SubnetCount: (p.Subnets ?? Array.Empty<NetworkProviderSubnet>()).Length))
                .ToArray();
        }
        catch
        {
            return Array.Empty<ProviderSummary>();
        }
    }

    /// <summary>
    /// Issues without a member name are shown as the bare message, otherwise as "Member: Message".
    /// </summary>
    private static string FormatIssue(ValidationIssue issue)
        => string.IsNullOrEmpty(issue.Member)
            ? issue.Message
            : $"{issue.Member}: {issue.Message}";

    /// <summary>
    /// Maps the enum to its YAML spelling, e.g. NatOverlay becomes nat_overlay; any other value
    /// falls back to its lowercased name.
    /// </summary>
    private static string ToYamlType(NetworkProviderType type) => type switch
    {
        NetworkProviderType.NatOverlay => "nat_overlay",
        NetworkProviderType.Overlay => "overlay",
        NetworkProviderType.Flat => "flat",
        _ => type.ToString().ToLowerInvariant(),
    };
}
