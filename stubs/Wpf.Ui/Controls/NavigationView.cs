// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

public class NavigatingCancelEventArgs : RoutedEventArgs
{
    public NavigatingCancelEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
    {
    }

    public required object Page { get; init; }
    public bool Cancel { get; set; }
}

public class NavigatedEventArgs : RoutedEventArgs
{
    public NavigatedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
    {
    }

    public required object Page { get; init; }
}

// A pane of menu items beside a frame; pages come from the page provider and a journal backs GoBack.
public class NavigationView : System.Windows.Controls.Control
{
    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((NavigationView)d).RaiseEvent(
                new RoutedEventArgs((bool)e.NewValue ? PaneOpenedEvent : PaneClosedEvent, d))));

    public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register(
        nameof(HeaderVisibility), typeof(Visibility), typeof(NavigationView), new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
        nameof(OpenPaneLength), typeof(double), typeof(NavigationView), new PropertyMetadata(320d));

    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.RegisterAttached(
        "HeaderContent", typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly RoutedEvent PaneOpenedEvent = Register<RoutedEventArgs>(nameof(PaneOpened));
    public static readonly RoutedEvent PaneClosedEvent = Register<RoutedEventArgs>(nameof(PaneClosed));
    public static readonly RoutedEvent SelectionChangedEvent = Register<RoutedEventArgs>(nameof(SelectionChanged));
    public static readonly RoutedEvent NavigatingEvent = Register<NavigatingCancelEventArgs>(nameof(Navigating));
    public static readonly RoutedEvent NavigatedEvent = Register<NavigatedEventArgs>(nameof(Navigated));

    private readonly List<(Type PageType, object? DataContext)> _journal = [];
    private INavigationViewPageProvider? _pageProvider;
    private Frame? _frame;
    private object? _currentPage;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView),
            new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    private static RoutedEvent Register<TArgs>(string name) where TArgs : RoutedEventArgs =>
        EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble,
            typeof(TypedEventHandler<NavigationView, TArgs>), typeof(NavigationView));

    public static object? GetHeaderContent(FrameworkElement target) => target.GetValue(HeaderContentProperty);

    public static void SetHeaderContent(FrameworkElement target, object? headerContent) =>
        target.SetValue(HeaderContentProperty, headerContent);

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public Visibility HeaderVisibility
    {
        get => (Visibility)GetValue(HeaderVisibilityProperty);
        set => SetValue(HeaderVisibilityProperty, value);
    }

    public double OpenPaneLength
    {
        get => (double)GetValue(OpenPaneLengthProperty);
        set => SetValue(OpenPaneLengthProperty, value);
    }

    public object? MenuItemsSource
    {
        get => GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public INavigationViewItem? SelectedItem { get; private set; }

    public event TypedEventHandler<NavigationView, RoutedEventArgs> PaneOpened
    {
        add => AddHandler(PaneOpenedEvent, value);
        remove => RemoveHandler(PaneOpenedEvent, value);
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs> PaneClosed
    {
        add => AddHandler(PaneClosedEvent, value);
        remove => RemoveHandler(PaneClosedEvent, value);
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    public event TypedEventHandler<NavigationView, NavigatingCancelEventArgs> Navigating
    {
        add => AddHandler(NavigatingEvent, value);
        remove => RemoveHandler(NavigatingEvent, value);
    }

    public event TypedEventHandler<NavigationView, NavigatedEventArgs> Navigated
    {
        add => AddHandler(NavigatedEvent, value);
        remove => RemoveHandler(NavigatedEvent, value);
    }

    public void SetPageProviderService(INavigationViewPageProvider pageProvider) => _pageProvider = pageProvider;

    public bool Navigate(Type pageType, object? dataContext = null) =>
        NavigateCore(pageType, dataContext, true, true);

    public bool NavigateWithHierarchy(Type pageType, object? dataContext = null) =>
        NavigateCore(pageType, dataContext, true, false);

    public virtual bool GoBack()
    {
        if (_journal.Count < 2)
            return false;
        _journal.RemoveAt(_journal.Count - 1);
        var previous = _journal[^1];
        return NavigateCore(previous.PageType, null, false, true);
    }

    public void ClearJournal() => _journal.Clear();

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _frame = GetTemplateChild("PART_Frame") as Frame;
        if (_frame != null)
        {
            _frame.Navigated += OnFrameNavigated;
            if (_currentPage != null)
                _frame.Navigate(_currentPage);
        }
        if (GetTemplateChild("PART_BackButton") is ButtonBase back)
            back.Click += (_, _) => GoBack();
    }

    internal void OnItemClicked(NavigationViewItem item)
    {
        if (item.TargetPageType != null)
            Navigate(item.TargetPageType);
    }

    private bool NavigateCore(Type pageType, object? dataContext, bool addToJournal, bool selectItem)
    {
        var page = _pageProvider?.GetPage(pageType);
        if (page == null)
            return false;

        var navigating = new NavigatingCancelEventArgs(NavigatingEvent, this) { Page = page };
        RaiseEvent(navigating);
        if (navigating.Cancel)
            return false;

        if (dataContext != null && page is FrameworkElement element)
            element.DataContext = dataContext;

        _currentPage = page;
        _frame?.Navigate(page);
        if (addToJournal)
            _journal.Add((pageType, dataContext));

        RaiseEvent(new NavigatedEventArgs(NavigatedEvent, this) { Page = page });

        if (selectItem)
            Select(pageType);
        return true;
    }

    /// <summary>
    /// Selection searches only the top level of MenuItemsSource. WPF-UI's NavigationView also has
    /// footer menu items, and this stub has no property for them.
    /// </summary>
    private void Select(Type pageType)
    {
        if (MenuItemsSource is not IEnumerable items)
            return;
        var match = items.OfType<INavigationViewItem>().FirstOrDefault(i => i.TargetPageType == pageType);
        if (match == null || ReferenceEquals(match, SelectedItem))
            return;

        if (SelectedItem is NavigationViewItem old)
            old.IsActive = false;
        SelectedItem = match;
        if (match is NavigationViewItem current)
            current.IsActive = true;
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
    }

    // The frame keeps no history of its own: the journal above is the only one.
    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        while (_frame!.CanGoBack)
            _frame.RemoveBackEntry();
    }
}
