/*
 * Event data carrying an optional reason for a canceled transition.
 */
namespace Pelsara.App.ViewModels;

public class CancelTransitionEventArgs : EventArgs
{
    public string? Reason { get; init; }
}
