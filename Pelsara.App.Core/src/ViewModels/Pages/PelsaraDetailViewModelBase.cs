using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Base for detail views that react to <see cref="CurrentPelsaraClientChanged"/>
/// by going to their section's list. Holds a leave-once guard and the
/// section path to navigate to.
/// </summary>
public abstract class PelsaraDetailViewModelBase(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader)
    : PelsaraClientViewModelBase(messenger, log, environment, configurationReader),
        IRecipient<CurrentPelsaraClientChanged>
{
    private bool _leaving;

    /// <summary>
    /// The list section to navigate to when the client changes.
    /// </summary>
    protected abstract string SectionPath { get; }

    /// <summary>
    /// Lets subclasses skip refreshes once a leave has begun.
    /// </summary>
    protected bool Leaving => _leaving;

    /// <summary>
    /// Re-arm the navigate-once guard on navigation entry. Overrides MUST call
    /// <c>base.OnActivated()</c>.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        // Without this reset a page left once would never navigate back again after being
        // re-entered.
        _leaving = false;
    }

    /// <summary>
    /// Goes to the section's list when the current client changes.
    /// </summary>
    public virtual void Receive(CurrentPelsaraClientChanged message)
    {
        // This goes straight to the section list and does not set the leave-once guard.
        Messenger.Send(new GotoPathMessage([SectionPath]));
    }

    /// <summary>
    /// Navigates back to the list exactly once.
    /// </summary>
    protected void LeaveToList()
    {
        // Several vanish or refresh events can arrive together; the guard keeps them from stepping
        // back more than once.
        if (_leaving)
            return;
        _leaving = true;
        NavigateBack();
    }
}
