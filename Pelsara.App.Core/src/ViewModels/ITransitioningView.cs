namespace Pelsara.App.ViewModels;

/// <summary>
/// A view that can delay or cancel its entry until it is ready (see TransitionViewModel).
/// </summary>
public interface ITransitioningView
{
    event EventHandler? ReadyForTransition;
    event EventHandler<CancelTransitionEventArgs>? CancelTransition;
    void PrepareForInTransition();
    void PrepareForOutTransition();
    void EndOutTransition();
}
