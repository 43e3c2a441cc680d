/*
 * Picks the app's main content: a transition view model that shows the startup view first and
 * switches to the shell view when an OpenShellMessage is sent. The constructor only stores the
 * factory and messenger. Initialize builds the view models, sets Current and registers for the
 * message.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Dbosoft.MVVM.Accessors;
using Pelsara.App.Messages;
using Pelsara.App.ViewModels;

namespace Pelsara.App.ViewSelectors;

public class ContentViewSelector : ViewModelAccessorBase<IContentView>, IHasInitialize
{
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IMessenger _messenger;

    private ShellViewModel? _shellViewModel;
    private TransitionViewModel? _transitionViewModel;
    private StartupViewModel? _startupViewModel;

    public ContentViewSelector(IViewModelFactory factory, IMessenger messenger)
    {
        _viewModelFactory = factory;
        _messenger = messenger;
    }


    public void Initialize()
    {

        _transitionViewModel = new TransitionViewModel(_messenger);
        _transitionViewModel.TransitionCanceled += TransitionCanceled;


        _startupViewModel = _viewModelFactory.CreateViewModel<StartupViewModel>();

        _shellViewModel = _viewModelFactory.CreateViewModel<ShellViewModel>();

        // Startup is the first view and shell the second. OpenShell sets FirstViewActive to false
        // to show the shell.
        _transitionViewModel.SetViews(
            new DefaultViewModelAccessor<IViewModel>(_startupViewModel),
            new DefaultViewModelAccessor<IViewModel>(_shellViewModel));

        Current = _transitionViewModel;


        _messenger.Register<OpenShellMessage>(this, (_, _)=> OpenShell());
    }


    private static void TransitionCanceled(object? sender, CancelTransitionEventArgs e)
    {
    } 

    private void OpenShell()
    {
        if (_transitionViewModel != null)
            _transitionViewModel.FirstViewActive = false;
    }
}
