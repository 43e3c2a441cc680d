/*
 * Holds a major/minor pair; compatible means the same major and at least the requested minor.
 */
namespace Pelsara.App.Services;

public sealed record ComputeApiVersion(int Major, int Minor)
{
    public bool IsCompatible(int major, int minor) => Major == major && Minor >= minor;
}
