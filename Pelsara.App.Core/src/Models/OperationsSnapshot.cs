namespace Pelsara.App.Models;

/// <summary>
/// Payload of the per-connection operations topic.
/// </summary>
public record OperationsSnapshot(ComputeOperation[] Pending, ComputeOperation[] Completed);
