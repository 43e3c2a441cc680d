/*
 * Switches between two hosted views: FirstViewActive picks the incoming one, the outgoing one is
 * told to prepare its out transition, and the incoming one is shown once it signals ready, or at
 * once if it does not implement ITransitioningView. SetViews supplies the accessors and must run
 * before activation, which performs the first switch, attaches the accessors and starts reacting
 * to FirstViewActive changes. A cancelled in transition flips FirstViewActive back and raises
 * TransitionCanceled.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.ViewModels;

namespace Pelsara.App.ViewModels;

public class TransitionViewModel : ViewModelBase, IContentView
{
    private IViewModel? _firstView;
    private IViewModelAccessor<IViewModel>? _firstViewAccessor;
    private bool _firstViewActive = true;
    /// <summary>
    /// Both visibility fields start at the enum default, Visible, until a ready handler collapses
    /// one of them.
    /// </summary>
    private Visibility _firstViewVisibility;
    private IViewModel? _secondView;
    private IViewModelAccessor<IViewModel>? _secondViewAccessor;
    private Visibility _secondViewVisibility;

    public TransitionViewModel(IMessenger messenger) : base(messenger)
    {
    }

    public IViewModel? FirstView
    {
        get => _firstView;
        set => SetProperty(ref _firstView, value);
    }

    public bool FirstViewActive
    {
        get => _firstViewActive; 
        set => SetProperty(ref _firstViewActive, value);
    }

    public IViewModel? SecondView
    {
        get => _secondView;
        set => SetProperty(ref _secondView, value);
    }

    public Visibility FirstViewVisibility
    {
        get => _firstViewVisibility;
        set => SetProperty(ref _firstViewVisibility, value);
    }

    public Visibility SecondViewVisibility
    {
        get => _secondViewVisibility;
        set => SetProperty(ref _secondViewVisibility, value);
    }

    public void SetViews(IViewModelAccessor<IViewModel>? firstViewAccessor, IViewModelAccessor<IViewModel>? secondViewAccessor)
    {
        _firstViewAccessor = firstViewAccessor;
        _secondViewAccessor = secondViewAccessor;
    }
    
    protected override void OnActivated()
    {
        // Runs before the PropertyChanged subscription, so the initial switch is driven directly
        // and only later changes of FirstViewActive go through the handler.
        ActivateViews();
        
        _firstViewAccessor?.AttachCurrent(()=>FirstView);
        _secondViewAccessor?.AttachCurrent(()=>SecondView);
        PropertyChanged += TransitionViewModel_PropertyChanged;
 
        base.OnActivated();
    }

    private void TransitionViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if(e.PropertyName != nameof(FirstViewActive))
            return;
        
        ActivateViews();
    }

    /// <summary>
    /// Example: with FirstViewActive false, the first view gets PrepareForOutTransition; the second
    /// either receives ready and cancel handlers plus PrepareForInTransition or, as a plain view,
    /// is shown at once through SecondViewReadyForInTransition.
    /// </summary>
    private void ActivateViews()
    {
        if (FirstViewActive)
        {
            (_secondViewAccessor?.Current as ITransitioningView)?.PrepareForOutTransition();
            if (_firstViewAccessor?.Current is ITransitioningView navigationInTransitioningView)
            {
                navigationInTransitioningView.ReadyForTransition += FirstViewReadyForInTransition;
                navigationInTransitioningView.CancelTransition += FirstViewCancelledInTransition;
                
                navigationInTransitioningView.PrepareForInTransition();
            }
            else
                FirstViewReadyForInTransition(null, EventArgs.Empty);
        }
        else
        {
            (_firstViewAccessor?.Current as ITransitioningView)?.PrepareForOutTransition();
            if (_secondViewAccessor?.Current is ITransitioningView navigationInTransitioningView)
            {
                navigationInTransitioningView.ReadyForTransition += SecondViewReadyForInTransition;
                navigationInTransitioningView.CancelTransition += SecondViewCancelledInTransition;
                navigationInTransitioningView.PrepareForInTransition();
            }
            else
                SecondViewReadyForInTransition(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Detaches both directions' handlers from whatever each accessor currently holds, so handlers
    /// added by ActivateViews are removed once a transition finishes, is cancelled, or the view
    /// model deactivates.
    /// </summary>
    private void RemoveEventRegistrations()
    {
        if (_firstViewAccessor?.Current is ITransitioningView transitionInView)
        {
            transitionInView.ReadyForTransition -= FirstViewReadyForInTransition;
            transitionInView.CancelTransition -= FirstViewCancelledInTransition;
        }
        if (_secondViewAccessor?.Current is ITransitioningView transitioningView)
        {
            transitioningView.ReadyForTransition -= SecondViewReadyForInTransition;
            transitioningView.CancelTransition -= SecondViewCancelledInTransition;
        }
    }

    private void FirstViewCancelledInTransition(object? sender, CancelTransitionEventArgs e)
    {
        RemoveEventRegistrations();

        (_secondViewAccessor?.Current as ITransitioningView)?.EndOutTransition();
        // While activated, flipping the flag re-enters ActivateViews through the PropertyChanged
        // handler and brings the second view back in, so its just-ended out transition becomes a
        // new in transition.
        FirstViewActive = false;
        TransitionCanceled?.Invoke(this, e);
    }

    private void SecondViewCancelledInTransition(object? sender, CancelTransitionEventArgs e)
    {
        RemoveEventRegistrations();

        (_firstViewAccessor?.Current as ITransitioningView)?.EndOutTransition();
        FirstViewActive = true;
        TransitionCanceled?.Invoke(this, e);
    }

    public event EventHandler<CancelTransitionEventArgs>? TransitionCanceled;

    /// <summary>
    /// Also called directly with a null sender when the first view does not implement
    /// ITransitioningView.
    /// </summary>
    private void FirstViewReadyForInTransition(object? sender, EventArgs e)
    {
        RemoveEventRegistrations();

        FirstViewVisibility = Visibility.Visible;
        SecondViewVisibility = Visibility.Collapsed;
        (_secondViewAccessor?.Current as ITransitioningView)?.EndOutTransition();
    }
    
    private void SecondViewReadyForInTransition(object? sender, EventArgs e)
    {
        RemoveEventRegistrations();

          SecondViewVisibility = Visibility.Visible;
        FirstViewVisibility = Visibility.Collapsed;
        (_firstViewAccessor?.Current as ITransitioningView)?.EndOutTransition();
    }

    /// <summary>
    /// Marks both hosted views inactive and removes the event subscriptions made in OnActivated and
    /// ActivateViews.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (_firstViewAccessor?.Current != null)
            _firstViewAccessor.Current.IsActive = false;
        if (_secondViewAccessor?.Current != null)
            _secondViewAccessor.Current.IsActive = false;

        RemoveEventRegistrations();
        
        PropertyChanged -= TransitionViewModel_PropertyChanged;
        base.OnDeactivated();
    }
}
