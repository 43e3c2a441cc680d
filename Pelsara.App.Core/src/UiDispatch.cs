namespace Pelsara.App;

/// <summary>
/// Runs an action on the WPF UI thread: inline when already there or when no application runs,
/// queued to the dispatcher otherwise.
/// </summary>
public class UiDispatch
{
    public void Invoke(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
