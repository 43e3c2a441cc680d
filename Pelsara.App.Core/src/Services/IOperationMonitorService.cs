/*
 * Tracks operations by operation id and credentials id: start tracking one, refresh it, forget it
 * or cancel it. Pending and completed operations are read per client id, and the completed ones
 * can be cleared.
 */
using Pelsara.App.Models;

namespace Pelsara.App.Services;

public interface IOperationMonitorService
{
    void TrackOperation(string operationId, string credentialsId);
    void RefreshOperation(string operationId, string credentialsId);
    void ForgetOperation(string operationId, string credentialsId);
    Task CancelOperation(string operationId, string credentialsId);
    IReadOnlyCollection<ComputeOperation> GetPendingOperations(string clientId);
    IReadOnlyCollection<ComputeOperation> GetCompletedOperations(string clientId);
    void ClearCompletedOperations(string clientId);
}
