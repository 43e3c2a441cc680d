/*
 * Checks availability, reads the provider config as YAML, and imports YAML with optional progress
 * messages, returning an import result.
 */
namespace Pelsara.App.Services;

public interface IPelsaraZeroNetworkService
{
    PelsaraZeroAvailability CheckAvailability();
    Task<string> GetProviderConfigYaml(CancellationToken cancellationToken);
    Task<ProviderImportResult> ImportProviderConfig(string yaml, IProgress<ImportMessage>? progress,
        CancellationToken cancellationToken);
}
