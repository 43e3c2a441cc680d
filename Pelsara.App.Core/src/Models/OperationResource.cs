/*
 * Links an operation to one resource by type and id; ComputeOperation searches these.
 */
namespace Pelsara.App.Models;

public record OperationResource(ComputeResourceType ResourceType, string ResourceId);
