/*
 * Converts provider configuration between YAML and objects, validates YAML, and parses
 * per-provider summaries from YAML.
 */
using Pelsara.App.Core.Network;

namespace Pelsara.App.Services;

public interface IProviderConfigService
{
    NetworkProvidersConfiguration Deserialize(string yaml);
    string Serialize(NetworkProvidersConfiguration config);
    ProviderConfigValidationResult Validate(string yaml);
    IReadOnlyList<ProviderSummary> ParseSummaries(string yaml);
}
