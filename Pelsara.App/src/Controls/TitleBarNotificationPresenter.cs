/*
 * Shows title bar notifications one at a time, using a FIFO queue, a current Content mirrored into
 * a dependency property for the template, and one shared CancellationTokenSource. ShowNotification
 * sets IsShown to true, waits for the notification's Timeout, then calls HideNotification, which
 * clears IsShown, waits 320 ms and clears Content. AddToQueue starts draining only while nothing
 * is shown, and ImmediatelyDisplay hides the current notification first. Cancelling the source
 * cuts the current wait short. A cancelled source stays cancelled, so it is replaced after every
 * forced hide.
 */
using Wpf.Ui.Controls;

using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Input;

namespace Pelsara.App.Controls;

public class TitleBarNotificationPresenter : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(TitleBarNotificationPresenter),
        new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty NotificationContentProperty = DependencyProperty.Register(
        nameof(NotificationContent),
        typeof(TitleBarNotification),
        typeof(TitleBarNotificationPresenter),
        new PropertyMetadata(null));

    public TitleBarNotification NotificationContent
    {
        get => (TitleBarNotification)GetValue(NotificationContentProperty);
        protected set => SetValue(NotificationContentProperty, value);
    }

    /// <summary>
    /// Notifications waiting to be shown, in arrival order.
    /// </summary>
    protected Queue<TitleBarNotification> Queue { get; } = new();

    /// <summary>
    /// Shared by every wait in progress; because a cancelled source cannot be reused,
    /// ResetCancellationTokenSource swaps in a new one.
    /// </summary>
    protected CancellationTokenSource CancellationTokenSource { get; set; } = new();

    private TitleBarNotification _currentNotification;
    /// <summary>
    /// The setter writes both the field and NotificationContent, so code and template see the same
    /// current notification.
    /// </summary>
    public TitleBarNotification Content
    {
        get => _currentNotification;
        protected set
        {
            _currentNotification = value;
            NotificationContent = value;
        }
    }

    /// <summary>
    /// Points the default style key at this type, so the theme's style for the presenter supplies
    /// its template.
    /// </summary>
    static TitleBarNotificationPresenter()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(TitleBarNotificationPresenter),
            new FrameworkPropertyMetadata(typeof(TitleBarNotificationPresenter)));
    }

    public TitleBarNotificationPresenter()
    {
        Unloaded += (sender, _) => ((TitleBarNotificationPresenter)sender).OnUnloaded();
    }

    /// <summary>
    /// An already cancelled source means a hide is already under way, so unloading does nothing
    /// more; otherwise the current notification is hidden without the 320 ms delay.
    /// </summary>
    protected virtual void OnUnloaded()
    {
        if (CancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        ImmediatelyHideCurrent();
        ResetCancellationTokenSource();
    }

    private void ImmediatelyHideCurrent()
    {
        if (Content is null)
        {
            return;
        }

        CancellationTokenSource.Cancel();

        ImmediatelyHideNotification(Content);
    }

    private void ImmediatelyHideNotification(TitleBarNotification notification)
    {
        notification.SetCurrentValue(TitleBarNotification.IsShownProperty, false);

        Content = null;
    }

    protected void ResetCancellationTokenSource()
    {
        CancellationTokenSource.Dispose();
        CancellationTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// When a notification is already shown, the loop or ImmediatelyDisplay call that showed it
    /// drains the queue after it finishes.
    /// </summary>
    public virtual void AddToQueue(TitleBarNotification notification)
    {
        Queue.Enqueue(notification);

        if (Content is null)
        {
            _ = ShowQueuedNotificationsAsync();
        }
    }

    /// <summary>
    /// For example, with a 5 second timeout, this hides the current notification (about 320 ms),
    /// shows the new one for 5 seconds, then drains anything queued.
    /// </summary>
    public virtual async Task ImmediatelyDisplay(TitleBarNotification notification)
    {
        await HideCurrent();
        await ShowNotification(notification);
        await ShowQueuedNotificationsAsync();
    }

    /// <summary>
    /// Cancelling first ends the current notification's timeout wait; that interrupted
    /// ShowNotification returns without its own hide, and this method performs the hide instead.
    /// </summary>
    public virtual async Task HideCurrent()
    {
        if (Content is null)
        {
            return;
        }

        CancellationTokenSource.Cancel();
        await HideNotification(Content);
        ResetCancellationTokenSource();
    }

    /// <summary>
    /// Checks the cancellation flag before each dequeue.
    /// </summary>
    private async Task ShowQueuedNotificationsAsync()
    {
        while (Queue.Count > 0 && !CancellationTokenSource.IsCancellationRequested)
        {
            var notification = Queue.Dequeue();

            await ShowNotification(notification);
        }
    }

    /// <summary>
    /// The catch returns on a cancelled wait, leaving the hide to whichever call cancelled it.
    /// </summary>
    private async Task ShowNotification(TitleBarNotification notification)
    {
        Content = notification;

        notification.SetCurrentValue(TitleBarNotification.IsShownProperty, true);

        try
        {
            await Task.Delay(notification.Timeout, CancellationTokenSource.Token);
        }
        catch
        {
            return;
        }

        await HideNotification(notification);
    }

    /// <summary>
    /// The 320 ms wait passes while IsShown is false and Content is still set, and only then is the
    /// slot freed.
    /// </summary>
    private async Task HideNotification(TitleBarNotification notification)
    {
        notification.SetCurrentValue(TitleBarNotification.IsShownProperty, false);

        await Task.Delay(320);

        Content = null;
    }
}
