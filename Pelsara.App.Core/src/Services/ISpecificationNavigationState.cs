/*
 * Settable values shared around specifications: a return flag, a pending id, the specification
 * being edited, and deploy without one.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface ISpecificationNavigationState
{
    bool ReturnToSpecifications { get; set; }
    string? PendingSpecificationId { get; set; }
    CatletSpecification? EditingSpecification { get; set; }
    bool DeployWithoutSpecification { get; set; }
}
