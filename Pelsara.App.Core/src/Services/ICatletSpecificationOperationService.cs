/*
 * Creates, updates, deletes and deploys catlet specifications, and each of these returns the
 * Operation it started. Content travels as text with its content type, optional architectures and,
 * for create and update, an optional comment.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface ICatletSpecificationOperationService
{
    Task<Operation> CreateAsync(Guid projectId, string content, string contentType,
        IEnumerable<string>? architectures, string? comment, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other calls, validation takes no specification id and may return null.
    /// </summary>
    Task<Operation?> ValidateAsync(string content, string contentType, IEnumerable<string>? architectures,
        CancellationToken cancellationToken);

    Task<Operation> UpdateAsync(string specificationId, string content, string contentType,
        IEnumerable<string>? architectures, string? comment, CancellationToken cancellationToken);

    /// <summary>
    /// The deleteCatlet flag is passed along with the specification id.
    /// </summary>
    Task<Operation> DeleteAsync(string specificationId, bool deleteCatlet, CancellationToken cancellationToken);

    /// <summary>
    /// A deployment names one version, one architecture and one environment, plus a redeploy flag
    /// and variable values.
    /// </summary>
    Task<Operation> DeployAsync(string specificationId, string versionId, string architecture, string environment,
        bool redeploy, IReadOnlyDictionary<string, string> variables, CancellationToken cancellationToken);
}
