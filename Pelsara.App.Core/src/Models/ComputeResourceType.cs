/*
 * Resource kinds an operation can reference; ComputeOperation looks up Catlet and
 * CatletSpecification.
 */
namespace Pelsara.App.Models;

public enum ComputeResourceType
{
    Catlet,
    Volume,
    CatletSpecification,
    Other
}
