/*
 * Reads product information by product, component and an optional version. Also keeps product
 * install states: a cached read, an update that may return null, a busy check, and SetStates to
 * replace them.
 */
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.App.Services;

public interface IProductInfoService
{
    ValueTask<ProductInfo?> GetProductInfo(string product, string component, string? version = null,
        CancellationToken cancellationToken = default);

    ValueTask<ProductState[]> GetCachedInstallState(CancellationToken cancellationToken);
    ValueTask<ProductState[]?> UpdateInstallState(bool localState, CancellationToken cancellationToken);
    ValueTask<bool> IsUpdatingProducts(CancellationToken cancellationToken);
    void SetStates(ProductState[] states);
}
