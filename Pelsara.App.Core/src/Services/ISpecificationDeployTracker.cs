/*
 * Remembers one operation id per specification id; Clear forgets it.
 */
namespace Pelsara.App.Services;

public interface ISpecificationDeployTracker
{
    void Track(string specificationId, string operationId);
    string? GetOperationId(string specificationId);
    void Clear(string specificationId);
}
