/*
 * Pages form a tree through Parent, and Path is rebuilt from that chain on every read. Navigation
 * never happens here directly: the page sends GotoPathMessage or NavigateBackMessage, and whoever
 * receives them moves the view. The cancellation source follows the activation cycle. A change to
 * any property named by GetViewStateProperties sends PageStateChanged, so the browser page can
 * fetch GetViewData again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Base of every page: path and child pages, view data and commands for the browser page, and a
/// token that is cancelled when the page is deactivated or disposed.
/// </summary>
public abstract class PageViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// Not readonly, because OnActivated swaps in a new source after a cancellation. Code should
    /// therefore read CancellationToken when it starts work rather than keep an older token.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();

    protected PageViewModel(IMessenger messenger, ILogger log) : base(messenger)
    {
        Logger = log;
    }

    protected ILogger Logger { get; }

    protected CancellationToken CancellationToken => _cancellationTokenSource.Token;

    public abstract string PageName { get; }

    // Null leaves the header of the navigation item in place.
    public virtual string HeaderTitle => null!;

    /// <summary>
    /// With a parent whose Path is "catlets" and a PageName of "details", the result is
    /// "catlets/details". A page without a parent uses its PageName alone.
    /// </summary>
    public string Path => Parent == null ? PageName : $"{Parent.Path}/{PageName}";

    public PageViewModel? Parent { get; set; }

    /// <summary>
    /// A new GUID in the "N" format (32 hex digits without hyphens), set once per instance.
    /// </summary>
    public string? Instance { get; } = Guid.NewGuid().ToString("N");

    public bool ShowHeader { get; protected set; } = true;

    public IPageViewModel? CurrentChildView { get; set; }

    protected string? NavigationTarget { get; private set; }

    protected override void OnActivated()
    {
        // Only a cancelled source is replaced, so the first activation uses the source from the
        // field initializer.
        if (_cancellationTokenSource.IsCancellationRequested)
            _cancellationTokenSource = new CancellationTokenSource();
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        // Cancelled before the base call, so work started by the page already sees the
        // cancellation while deactivation runs.
        _cancellationTokenSource.Cancel();
        base.OnDeactivated();
    }

    public override void OnDispose()
    {
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
        base.OnDispose();
    }

    public IPageViewModel? GetChildView(string page, object? state)
    {
        var child = CreateChildView(page, state);
        // Setting Parent here means overrides of CreateChildView need not do it, and the child's
        // Path already includes this page when it is returned.
        if (child != null)
            child.Parent = this;
        return child;
    }

    // Pages without children have none; overrides fall back here for unknown pages.
    protected virtual IPageViewModel? CreateChildView(string page, object? state) => null;

    public virtual bool TryHandleBack() => false;

    protected void NavigateToChildView(string page, object? state)
    {
        // From Path "catlets/details" and page "disk", the message carries the segments catlets,
        // details and disk.
        Messenger.Send(new GotoPathMessage([.. Path.Split('/'), page], state));
    }

    protected void NavigateBack()
    {
        Messenger.Send(new NavigateBackMessage());
    }

    public virtual void SetNavigationTarget(object? target)
    {
        // Any target that is not a string clears NavigationTarget to null.
        NavigationTarget = target as string;
    }

    public virtual object? GetViewData() => null;

    public virtual void HandleCommand(string command, string? data)
    {
    }

    /// <summary>
    /// A change of one of these properties tells the browser page to read the view data again.
    /// </summary>
    protected virtual string[] GetViewStateProperties() => [];

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // GetViewStateProperties is called again on every property change, so overrides should
        // return a cheap array.
        if (e.PropertyName != null && GetViewStateProperties().Contains(e.PropertyName))
            Messenger.Send(new PageStateChanged());
    }

    protected void OnError(Exception e)
    {
        Logger.LogError(e, "Error on page {path}", Path);
        Messenger.Send(new ApplicationError(e) { Scope = Path });
    }

    protected void ShowConfirmationDialog(string title, object content, IConfirmationResponse confirmResponse,
        string primaryButtonText = "Confirm", string closeButtonText = "Cancel",
        string? contentTemplateKey = null, Func<object, bool>? canConfirm = null)
    {
        Messenger.Send(new ShowConfirmationDialogMessage
        {
            Title = title,
            Content = content,
            ResponseMessage = confirmResponse,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeButtonText,
            ContentTemplateKey = contentTemplateKey,
            ValidationCallback = canConfirm
        });
    }
}
