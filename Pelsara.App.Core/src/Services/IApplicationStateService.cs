/*
 * Read-only flags for a running background task and for update activation.
 */
namespace Pelsara.App.Services;

public interface IApplicationStateService
{
    bool BackgroundTaskRunning { get; }
    bool PelsaraUpdateActivation { get; }
}
