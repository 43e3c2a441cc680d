using Pelsara.App.Models;

namespace Pelsara.App.Services;

/// <summary>
/// Loads the tutorial list; the result may be null instead of a list.
/// </summary>
public interface ITutorialService
{
    Task<List<Tutorial>?> GetTutorialsAsync(CancellationToken cancellationToken = default);
}
