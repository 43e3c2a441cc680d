/*
 * A title bar notification that hands itself to a TitleBarNotificationPresenter, which either
 * queues it or shows it at once, and which turns IsShown on and off. Turning IsShown on raises the
 * bubbling Opened event, and turning it off raises Closed. The constructor installs two commands
 * for the template. One asks the presenter to hide whatever is currently shown. The other raises
 * DetailsClicked and, when Tag holds error data, sends a dialog request through the default
 * weak-reference messenger. Timeout, Title, Icon and Appearance are dependency properties so they
 * can be bound, and the presenter reads Timeout.
 */
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels;
using Wpf.Ui.Controls;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Input;

namespace Pelsara.App.Controls;


public partial class TitleBarNotification : System.Windows.Controls.UserControl, IAppearanceControl, IIconControl
{
    /// <summary>
    /// Defaults to true; this class never reads the value itself.
    /// </summary>
    public static readonly DependencyProperty IsCloseButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsCloseButtonEnabled),
        typeof(bool),
        typeof(TitleBarNotification),
        new PropertyMetadata(true));

    public bool IsCloseButtonEnabled
    {
        get => (bool)GetValue(IsCloseButtonEnabledProperty);
        set => SetValue(IsCloseButtonEnabledProperty, value);
    }

    /// <summary>
    /// The static callback casts with as, so a change on any other object type is ignored;
    /// otherwise it forwards the change to OnIsShownChanged.
    /// </summary>
    public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(
        nameof(IsShown),
        typeof(bool),
        typeof(TitleBarNotification),
        new PropertyMetadata(
            false,
            static (d, e) => (d as TitleBarNotification)?.OnIsShownChanged(e)));

    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        set => SetValue(IsShownProperty, value);
    }

    /// <summary>
    /// WPF calls this only when the value actually changes, so setting IsShown to false twice
    /// raises Closed once.
    /// </summary>
    protected void OnIsShownChanged(DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            OnOpened();
        }
        else
        {
            OnClosed();
        }
    }

    /// <summary>
    /// How long the presenter waits before hiding the notification; with the 5 second default, it
    /// stays up about 5 seconds plus the presenter's 320 ms hide delay.
    /// </summary>
    public static readonly DependencyProperty TimeoutProperty = DependencyProperty.Register(
        nameof(Timeout),
        typeof(TimeSpan),
        typeof(TitleBarNotification),
        new PropertyMetadata(TimeSpan.FromSeconds(5)));

    public TimeSpan Timeout
    {
        get => (TimeSpan)GetValue(TimeoutProperty);
        set => SetValue(TimeoutProperty, value);
    }

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(object),
        typeof(TitleBarNotification));

    public object Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Defaults to null, and every assigned value passes through IconElement.Coerce before it is
    /// stored.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon),
        typeof(IconElement),
        typeof(TitleBarNotification),
        new PropertyMetadata(
            null,
            null,
            IconElement.Coerce));

    public IconElement Icon
    {
        get => (IconElement)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Defaults to ControlAppearance.Info.
    /// </summary>
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance),
        typeof(ControlAppearance),
        typeof(TitleBarNotification),
        new PropertyMetadata(ControlAppearance.Info));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>
    /// Registered as an ordinary writable dependency property, but the CLR wrapper has no setter;
    /// the constructor fills it in through SetValue.
    /// </summary>
    public static readonly DependencyProperty TemplateButtonCommandProperty = DependencyProperty.Register(
        nameof(TemplateButtonCommand),
        typeof(IRelayCommand),
        typeof(TitleBarNotification));

    public IRelayCommand TemplateButtonCommand => (IRelayCommand)GetValue(TemplateButtonCommandProperty);

    public static readonly DependencyProperty HasDetailsButtonProperty = DependencyProperty.Register(
        nameof(HasDetailsButton),
        typeof(bool),
        typeof(TitleBarNotification),
        new PropertyMetadata(false));

    public bool HasDetailsButton
    {
        get => (bool)GetValue(HasDetailsButtonProperty);
        set => SetValue(HasDetailsButtonProperty, value);
    }

    /// <summary>
    /// Like TemplateButtonCommand, exposed read-only and set once in the constructor.
    /// </summary>
    public static readonly DependencyProperty DetailsClickCommandProperty = DependencyProperty.Register(
        nameof(DetailsClickCommand),
        typeof(IRelayCommand),
        typeof(TitleBarNotification));

    public IRelayCommand DetailsClickCommand => (IRelayCommand)GetValue(DetailsClickCommandProperty);

    /// <summary>
    /// All three routed events bubble, so ancestors of the notification in the element tree can
    /// handle them.
    /// </summary>
    public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent(
        "Opened",
        RoutingStrategy.Bubble,
        typeof(TypedEventHandler<TitleBarNotification, RoutedEventArgs>),
        typeof(TitleBarNotification));

    public event TypedEventHandler<TitleBarNotification, RoutedEventArgs> Opened
    {
        add => AddHandler(OpenedEvent, value);
        remove => RemoveHandler(OpenedEvent, value);
    }

    public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
        "Closed",
        RoutingStrategy.Bubble,
        typeof(TypedEventHandler<TitleBarNotification, RoutedEventArgs>),
        typeof(TitleBarNotification));

    public event TypedEventHandler<TitleBarNotification, RoutedEventArgs> Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    public static readonly RoutedEvent DetailsClickedEvent = EventManager.RegisterRoutedEvent(
        "DetailsClicked",
        RoutingStrategy.Bubble,
        typeof(TypedEventHandler<TitleBarNotification, RoutedEventArgs>),
        typeof(TitleBarNotification));

    public event TypedEventHandler<TitleBarNotification, RoutedEventArgs> DetailsClicked
    {
        add => AddHandler(DetailsClickedEvent, value);
        remove => RemoveHandler(DetailsClickedEvent, value);
    }

    /// <summary>
    /// The presenter must be supplied here because every show and hide call goes through it; both
    /// commands ignore their parameter.
    /// </summary>
    public TitleBarNotification(TitleBarNotificationPresenter presenter)
    {
        InitializeComponent();

        Presenter = presenter;

        SetValue(TemplateButtonCommandProperty, new RelayCommand<object>(_ => Hide()));
        SetValue(DetailsClickCommandProperty, new RelayCommand<object>(_ => OnDetailsClicked()));
    }


    protected TitleBarNotificationPresenter Presenter { get; }

    /// <summary>
    /// The default path queues the notification behind any that are already waiting.
    /// </summary>
    public virtual void Show()
    {
        Show(false);
    }

    /// <summary>
    /// On the immediate path, the task from ImmediatelyDisplay is discarded, so this returns before
    /// the notification has been shown and hidden.
    /// </summary>
    public virtual void Show(bool immediately)
    {
        if (immediately)
        {
            Presenter.ImmediatelyDisplay(this);
        }
        else
        {
            Presenter.AddToQueue(this);
        }
    }

    public virtual Task ShowAsync() => ShowAsync(false);

    /// <summary>
    /// Awaiting the immediate path waits for the current notification to hide, this one's full
    /// timeout and the drain of the queue; the queued path completes at once.
    /// </summary>
    public virtual async Task ShowAsync(bool immediately)
    {
        if (immediately)
        {
            await Presenter.ImmediatelyDisplay(this);
        }
        else
        {
            Presenter.AddToQueue(this);
        }
    }

    /// <summary>
    /// Hides whatever the presenter currently shows, which need not be this instance; the returned
    /// task is not awaited.
    /// </summary>
    protected virtual void Hide()
    {
        Presenter.HideCurrent();
    }

    protected virtual void OnOpened()
    {
        RaiseEvent(new RoutedEventArgs(OpenedEvent, this));
    }

    protected virtual void OnClosed()
    {
        RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
    }

    /// <summary>
    /// The event is raised first for every click; the dialog follows only when Tag holds
    /// ErrorNotificationData, and any other Tag stops after the event.
    /// </summary>
    protected virtual void OnDetailsClicked()
    {
        RaiseEvent(new RoutedEventArgs(DetailsClickedEvent, this));
        
       if (Tag is ErrorNotificationData errorData)
        {
            // This resolves to something like C:\Users\<user>\AppData\Roaming\pelsara\app\logs.
            var logsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "pelsara", "app", "logs");
            
            // Carries the exception text, its type, its stack trace and the logs folder into the
            // dialog's content.
            var content = new ErrorDetailsContent
            {
                ErrorMessage = errorData.ExceptionMessage,
                ExceptionType = errorData.ExceptionType,
                StackTrace = errorData.StackTrace,
                LogDirectory = logsPath
            };

            // ContentTemplateKey names the resource that renders the content, and
            // ErrorDetailsResponse is the object the dialog reports back through.
            var message = new ShowConfirmationDialogMessage
            {
                Title = "Error Details",
                Content = content,
                ContentTemplateKey = "ErrorDetailsTemplate",
                CloseButtonText = "Close",
                PrimaryButtonText = "", // Empty string to show no primary button
                ResponseMessage = new ErrorDetailsResponse()
            };

            // The message that Send returns is discarded, so this method never reads the response.
            WeakReferenceMessenger.Default.Send(message);
        }

        
    }
}
