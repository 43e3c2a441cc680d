/*
 * Reads catlet specifications and their versions. SpecsSupported and ClientAuthFailed report on
 * the reader's state, and the single lookups may return null.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface ICatletSpecificationReaderService
{
    bool SpecsSupported { get; }
    bool ClientAuthFailed { get; }
    Task<IReadOnlyList<CatletSpecification>> ListSpecificationsAsync(CancellationToken cancellationToken);
    Task<CatletSpecification?> GetSpecificationAsync(string specificationId, CancellationToken cancellationToken);

    /// <summary>
    /// Versions are listed per specification id; GetVersionAsync then fetches one by both ids.
    /// </summary>
    Task<IReadOnlyList<CatletSpecificationVersionInfo>> ListVersionsAsync(string specificationId,
        CancellationToken cancellationToken);

    Task<CatletSpecificationVersion?> GetVersionAsync(string specificationId, string versionId,
        CancellationToken cancellationToken);
}
