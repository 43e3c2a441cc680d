/*
 * Reports the compute API version and checks compatibility against a major and a minor number.
 */
namespace Pelsara.App.Services;

public interface IComputeApiVersionService
{
    Task<ComputeApiVersion> GetVersionAsync(CancellationToken cancellationToken = default);
    Task<bool> IsCompatibleAsync(int major, int minor, CancellationToken cancellationToken = default);
}
