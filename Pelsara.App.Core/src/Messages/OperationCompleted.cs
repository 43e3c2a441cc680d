using Pelsara.App.Models;

namespace Pelsara.App.Messages;

/// <summary>
/// Sent when an operation completes (success or failure).
/// </summary>
public record OperationCompleted(ComputeOperation Operation, bool Success);
