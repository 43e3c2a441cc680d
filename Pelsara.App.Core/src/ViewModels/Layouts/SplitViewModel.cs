/*
 * Composes two child views and coordinates their transitions as if they were one view. SetViews
 * supplies the two accessors, and OnActivated links them to the FirstView and SecondView
 * properties. PrepareForInTransition subscribes to each child that is itself an
 * ITransitioningView. It raises ReadyForTransition only after both children count as ready. A
 * cancel from either child drops the subscriptions and is passed on. Out transitions are forwarded
 * to the children without waiting.
 */
using System;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;

namespace Pelsara.App.ViewModels.Layouts;

public class SplitViewModel : ViewModelBase, IContentView, ITransitioningView
{
    public SplitViewModel(IMessenger messenger) : base(messenger)
    {
    }
    
    private IViewModel? _firstView;
    private IViewModelAccessor<IViewModel>? _firstViewAccessor;
    /// <summary>
    /// Set when the first child has reported ready or cannot report at all. Reset at the start of
    /// each in transition and whenever subscriptions are removed; the second flag works the same
    /// way.
    /// </summary>
    private bool _firstViewInTransitionReady;

    private IViewModel? _secondView;
    private IViewModelAccessor<IViewModel>? _secondViewAccessor;
    private bool _secondViewInTransitionReady;

    public IViewModel? FirstView
    {
        get => _firstView;
        set => SetProperty(ref _firstView, value);
    }
    
    public IViewModel? SecondView
    {
        get => _secondView;
        set => SetProperty(ref _secondView, value);
    }

    public event EventHandler? ReadyForTransition;

    public event EventHandler<CancelTransitionEventArgs>? CancelTransition;

    public void PrepareForInTransition()
    {
        _firstViewInTransitionReady = false;
        _secondViewInTransitionReady = false;

        // A missing accessor, no current view, or a view without transition support counts as
        // ready straight away.
        if (_firstViewAccessor?.Current is ITransitioningView firstView)
        {
            firstView.ReadyForTransition += Views_ReadyForTransition;
            firstView.CancelTransition += View_CancelledTransition;
            firstView.PrepareForInTransition();
        }
        else
        {
            _firstViewInTransitionReady = true;
        }

        if (_secondViewAccessor?.Current is ITransitioningView secondView)
        {
            secondView.ReadyForTransition += Views_ReadyForTransition;
            secondView.CancelTransition += View_CancelledTransition;
            secondView.PrepareForInTransition();
        }
        else
        {
            _secondViewInTransitionReady = true;
        }

        // Children may raise ReadyForTransition synchronously from their own
        // PrepareForInTransition. If both do, Views_ReadyForTransition has already raised the
        // event and reset both flags, so this check fails and the event is not raised twice.
        if (_firstViewInTransitionReady && _secondViewInTransitionReady)
            ReadyForTransition?.Invoke(this, EventArgs.Empty);
    }

    public void PrepareForOutTransition()
    {
        if (_firstViewAccessor?.Current is ITransitioningView firstView)
            firstView.PrepareForOutTransition();

        if (_secondViewAccessor?.Current is ITransitioningView secondView)
            secondView.PrepareForOutTransition();
    }

    public void EndOutTransition()
    {
        if (_firstViewAccessor?.Current is ITransitioningView firstView)
            firstView.EndOutTransition();

        if (_secondViewAccessor?.Current is ITransitioningView secondView)
            secondView.EndOutTransition();
    }

    public void SetViews(IViewModelAccessor<IViewModel> firstViewAccessor, IViewModelAccessor<IViewModel> secondViewAccessor)
    {
        _firstViewAccessor = firstViewAccessor;
        _secondViewAccessor = secondViewAccessor;
    }
    
    protected override void OnActivated()
    {
        // Each accessor gets a getter for the matching property. This happens only if SetViews was
        // called before activation.
        _firstViewAccessor?.AttachCurrent(() => FirstView);
        _secondViewAccessor?.AttachCurrent(() => SecondView);
        
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        if (_firstViewAccessor?.Current != null)
            _firstViewAccessor.Current.IsActive = false;
        if (_secondViewAccessor?.Current != null)
            _secondViewAccessor.Current.IsActive = false;

        RemoveEventRegistrations();

        base.OnDeactivated();
    }

    private void RemoveEventRegistrations()
    {
        // Resetting the flags here keeps a completed or cancelled transition from counting toward
        // the next one.
        _firstViewInTransitionReady = false;
        _secondViewInTransitionReady = false;

        if (_firstViewAccessor?.Current is ITransitioningView firstView)
        {
            firstView.ReadyForTransition -= Views_ReadyForTransition;
            firstView.CancelTransition -= View_CancelledTransition;
        }

        if (_secondViewAccessor?.Current is ITransitioningView secondView)
        {
            secondView.ReadyForTransition -= Views_ReadyForTransition;
            secondView.CancelTransition -= View_CancelledTransition;
        }
    }

    private void View_CancelledTransition(object? sender, CancelTransitionEventArgs e)
    {
        RemoveEventRegistrations();
        CancelTransition?.Invoke(this, e);
    }

    private void Views_ReadyForTransition(object? sender, EventArgs e)
    {
        // The sender is matched by reference against each accessor's current view. Only its ready
        // handler is detached here; the cancel handler stays until both children are ready or one
        // cancels.
        if (sender is ITransitioningView firstView && firstView == _firstViewAccessor?.Current)
        {
            firstView.ReadyForTransition -= Views_ReadyForTransition;
            _firstViewInTransitionReady = true;
        }

        if (sender is ITransitioningView secondView && secondView == _secondViewAccessor?.Current)
        {
            secondView.ReadyForTransition -= Views_ReadyForTransition;
            _secondViewInTransitionReady = true;
        }

        if (!_firstViewInTransitionReady || !_secondViewInTransitionReady)
            return;

        // Example: the first child reports, sets its flag and returns early. When the second
        // reports, both flags are true, so handlers are removed, flags reset and the event is
        // raised once.
        RemoveEventRegistrations();
        ReadyForTransition?.Invoke(this, EventArgs.Empty);

    }
}
