/*
 * Module product states: a cached read, an update that takes a localState flag, a busy check, and
 * SetStates to replace them.
 */
using Pelsara.App.ViewModels.ViewData.Installations;

namespace Pelsara.App.Services;

public interface IModulesInfoService
{
    ValueTask<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken);
    ValueTask<ProductState[]> UpdatePsModulesState(bool localState, CancellationToken cancellationToken);
    ValueTask<bool> IsUpdatingModules(CancellationToken cancellationToken);
    void SetStates(ProductState[] productStates);
}
