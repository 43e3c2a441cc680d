/*
 * Holds application-wide state: whether the app runs in background mode and how it was activated,
 * both fixed at construction, plus two settable flags.
 */
using Pelsara.App.Services;
using Windows.ApplicationModel.Activation;

namespace Pelsara.App.Framework;

public class ApplicationStateService : IApplicationStateService
{
    /// <summary>
    /// BackgroundTaskRunning starts true for every instance, whatever the mode.
    /// </summary>
    public ApplicationStateService(bool backgroundMode, ActivationKind activationKind)
    {
        BackgroundMode = backgroundMode;
        BackgroundTaskRunning = true;
        ActivationKind = activationKind;
    }

    public bool BackgroundMode { get; }

    public bool BackgroundTaskRunning { get; set; }
    public ActivationKind ActivationKind { get; }

    public bool PelsaraUpdateActivation { get; set; }
}
