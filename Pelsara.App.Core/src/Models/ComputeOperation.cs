/*
 * Holds one tracked operation. CatletId and SpecificationId come from the first resource of the
 * matching type and are null when there is none. IsCancelled needs Status to be exactly
 * "Cancelled", case included.
 */
using System;
using System.Linq;
using Pelsara.App.Services;

namespace Pelsara.App.Models;

/// <summary>
/// An operation as the app tracks it. Status holds the compute status name.
/// </summary>
public record ComputeOperation(
    string Id,
    CatletOperationType CatletOperationType,
    string Status,
    string? StatusMessage,
    OperationResource[] Resources,
    OperationTaskInfo[] Tasks,
    string Message,
    string CredentialsId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? EndedAt = null)
{
    public string? CatletId => ResourceId(ComputeResourceType.Catlet);

    public string? SpecificationId => ResourceId(ComputeResourceType.CatletSpecification);

    public bool IsCancelled => Status == "Cancelled";

    /// <summary>
    /// The null check on Resources makes a null array give null instead of throwing.
    /// </summary>
    private string? ResourceId(ComputeResourceType type) =>
        Resources?.FirstOrDefault(r => r.ResourceType == type)?.ResourceId;
}
