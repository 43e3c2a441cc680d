/*
 * Mutable holder of auto-properties for specification navigation state, with no logic or
 * validation of its own.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public class SpecificationNavigationState : ISpecificationNavigationState
{
    public bool ReturnToSpecifications { get; set; }
    public string? PendingSpecificationId { get; set; }
    public CatletSpecification? EditingSpecification { get; set; }
    public bool DeployWithoutSpecification { get; set; }
}
