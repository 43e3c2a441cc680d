/*
 * Keeps the latest operation id for each specification id in a concurrent dictionary usable from
 * several threads.
 */
using System.Collections.Concurrent;

namespace Pelsara.App.Services;

public class SpecificationDeployTracker : ISpecificationDeployTracker
{
    private readonly ConcurrentDictionary<string, string> _operations = new();

    public void Track(string specificationId, string operationId)
    {
        // Overwrites any earlier id for the same specification, so only the most recent operation
        // is returned.
        _operations[specificationId] = operationId;
    }

    public string? GetOperationId(string specificationId)
    {
        // Returns null for unknown or cleared ids.
        return _operations.TryGetValue(specificationId, out var operationId) ? operationId : null;
    }

    public void Clear(string specificationId)
    {
        // Removing an absent id does nothing.
        _operations.TryRemove(specificationId, out _);
    }
}
