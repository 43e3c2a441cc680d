/*
 * Hosts the main navigation view and keeps its pages in sync with the ShellViewModel's
 * slash-separated CurrentPath in both directions. A CurrentPath change runs NavigateToPath, which
 * navigates to the root item named by the first segment and then walks or creates child page view
 * models for the rest. The control's Navigating and Navigated events go the other way: they give
 * each page its view model from that hierarchy and write the shown page's Path back into
 * CurrentPath. The shared _navigatingToPath flag stops these two directions from triggering each
 * other. Messenger registrations last from Loaded to Unloaded, and the pane opens or closes with
 * the window width until the user toggles it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Controls;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.ViewData;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Pelsara.App.Views;

public partial class ShellView : 
    IHasDependencies,
    IRecipient<ApplicationError>, 
    IRecipient<NavigationItemVisibilityChanged>,
    IRecipient<NavigateBackMessage>
{
    /// <summary>
    /// Backing store for Source; nothing in this class reads it except its own wrapper property.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Uri), typeof(ShellView), new PropertyMetadata(default(Uri)));

    /// <summary>
    /// Holds the control-side navigation items; OnDataContextChanged replaces the whole collection
    /// whenever a new ShellViewModel is bound.
    /// </summary>
    public static readonly DependencyProperty NavigationItemsProperty = DependencyProperty.Register(
        nameof(NavigationItems), 
        typeof(ObservableCollection<NavigationViewItem>), 
        typeof(ShellView), new PropertyMetadata(default(ObservableCollection<NavigationViewItem>)));

    /// <summary>
    /// True after the user closes the pane by hand; while set, OnSizeChanged leaves the pane alone
    /// until the user opens it again.
    /// </summary>
    private bool _isUserClosedPane;


    /// <summary>
    /// Set only while OnSizeChanged changes IsPaneOpen, so the pane opened and closed handlers
    /// don't count that change as a user action.
    /// </summary>
    private bool _isPaneOpenedOrClosedFromCode;
    /// <summary>
    /// Remains null in design mode because the constructor returns before resolving it, which is
    /// why Receive(ApplicationError) calls it with ?..
    /// </summary>
    private readonly TitleBarNotificationService _notificationService;


    public ShellView()
    {

        InitializeComponent();
        // The designer has no application services, so construction stops after the XAML is
        // loaded.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        // Get the page provider service from DI
        var serviceProvider = App.Instance?.Services;
        // The page provider is set before any navigation can happen, so the control gets its pages
        // from DI; a missing service stops construction.
        var pageProvider = serviceProvider?.GetService<INavigationViewPageProvider>()
                           ?? throw new InvalidOperationException("Navigation view page provider not found");

        NavigationView.SetPageProviderService(pageProvider);

        // App.Instance is non-null here, since a null instance would already have failed the page
        // provider lookup above.
        _notificationService = App.Instance.Services.GetService<TitleBarNotificationService>() 
                               ?? throw new InvalidOperationException("Notification service not found");
        
        // Returns true only when a ShellViewModel is bound and its current page view model's
        // TryHandleBack reports that it handled the back request.
        NavigationView.InPageBackHandler = () =>
        {
            return DataContext is ShellViewModel vm && (vm.CurrentPageView?.TryHandleBack() == true);
        };
    }

    public void InitializeDependencies(IServiceProvider serviceProvider)
    {

    }

    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// Opens the pane when the new width is above 1200 and closes it otherwise, for example 1300
    /// opens and 1000 closes, unless the user closed it earlier.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_isUserClosedPane)
            return;

        _isPaneOpenedOrClosedFromCode = true;
        // Only acts when the pane has a positive open length.
        if (NavigationView.OpenPaneLength > 0)
            NavigationView.SetCurrentValue(Wpf.Ui.Controls.NavigationView.IsPaneOpenProperty, e.NewSize.Width > 1200);
        _isPaneOpenedOrClosedFromCode = false;
    }

    private void NavigationView_OnPaneOpened(NavigationView sender, RoutedEventArgs args)
    {
        if (_isPaneOpenedOrClosedFromCode)
            return;
        // A user opening the pane gives width-based control back to OnSizeChanged.
        _isUserClosedPane = false;
    }

    private void NavigationView_OnPaneClosed(NavigationView sender, RoutedEventArgs args)
    {
        if (_isPaneOpenedOrClosedFromCode)
            return;
        _isUserClosedPane = true;
    }

    /// <summary>
    /// Selection by the user reaches the view model by tag; the header visibility is set afterwards
    /// so it reflects the page selected by that call.
    /// </summary>
    private void OnNavigationSelectionChanged(NavigationView sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel vm)
            return;

        // Only items that target a page type change the view model's current view.
        if (NavigationView.SelectedItem?.TargetPageType != null)
        {
            Log.Logger.Verbose("Navigation selection changed - navigating to {tag}", NavigationView.SelectedItem.TargetPageTag);
            vm.SelectCurrentView(NavigationView.SelectedItem.TargetPageTag);
        }


        // hide nav view header when the page has its own header
        NavigationView.SetCurrentValue(Wpf.Ui.Controls.NavigationView.HeaderVisibilityProperty,
            vm.CurrentPageView?.ShowHeader == true
                ? Visibility.Visible
                : Visibility.Collapsed);

    }


    public ObservableCollection<NavigationViewItem> NavigationItems
    {
        get => (ObservableCollection<NavigationViewItem>)GetValue(NavigationItemsProperty);
        set => SetValue(NavigationItemsProperty, value);
    }

    /// <summary>
    /// Converts a view model navigation item into a control item. Unknown icon types throw
    /// ArgumentOutOfRangeException, and a null title becomes empty.
    /// </summary>
    private static NavigationViewItem MapItem(INavigationItem item)
    {
        var icon = item.Icon switch
        {
            IconType.Home => SymbolRegular.Home24,
            IconType.Volumes => SymbolRegular.Board20,
            IconType.Catlets => SymbolRegular.Image24,
            IconType.Identities => SymbolRegular.SlideTextSparkle24,
            IconType.Projects => SymbolRegular.Cube24,
            IconType.Genes => SymbolRegular.Circle24,
            IconType.Settings => SymbolRegular.Settings24,
            IconType.Apps => SymbolRegular.AppGeneric24,

            _ => throw new ArgumentOutOfRangeException()
        };
        var navViewItem = new NavigationViewItem(item.Title ?? "", icon, item.ViewType)
        {
            Visibility = item.Visible ? Visibility.Visible : Visibility.Collapsed,
            TargetPageTag = item.Tag
        };
        // Tag "projects" gives automation id "nav-projects"; items without a tag get no automation
        // id.
        if (!string.IsNullOrEmpty(item.Tag))
            AutomationProperties.SetAutomationId(navViewItem, "nav-" + item.Tag);

        // Catlets swaps the symbol chosen above for a 16 by 16 image from the application
        // resources.
        if (item.Icon == IconType.Catlets)
            // Custom icon for catlet
            navViewItem.Icon = new ImageIcon { SnapsToDevicePixels = true, Height=16, Width = 16, Source = new BitmapImage(new Uri("pack://application:,,,/Assets/catlet_icon_64_white.png"))};
        return navViewItem;

    }



    /// <summary>
    /// Unhooks the old view model before hooking the new one so a replaced view model no longer
    /// drives navigation. A DataContext that is not a ShellViewModel keeps the previous
    /// NavigationItems.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ShellViewModel oldVm)
        {
            oldVm.PropertyChanged -= ViewModelOnPropertyChanged;
        }
        if (DataContext is not ShellViewModel vm)
            return;

        NavigationItems = new ObservableCollection<NavigationViewItem>();
        foreach (var item in vm.NavigationItems)
            NavigationItems.Add(MapItem(item));

        vm.PropertyChanged += ViewModelOnPropertyChanged;
    }

    /// <summary>
    /// Only CurrentPath changes trigger navigation, and none while a path navigation is running,
    /// since NavigateToPath and the navigation handlers set CurrentPath themselves.
    /// </summary>
    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs evt)
    {
        if (DataContext is not ShellViewModel vm) return;

        if (_navigatingToPath)
            return;

        if (evt.PropertyName == "CurrentPath")
        {
            Log.Logger.Verbose("CurrentPath changed - navigating to {path}", vm.CurrentPath);
            NavigateToPath(vm, vm.CurrentPath, vm.PathState);
        }
    }

    /// <summary>
    /// Example: "projects/abc/edit" navigates to the root item tagged "projects", then resolves
    /// "abc" and "edit" as nested child views; only "edit" gets the state. A null or blank path
    /// means "home". A call made while a path navigation is running returns at once.
    /// </summary>
    private void NavigateToPath(ShellViewModel vm, string path, object? state)
    {

        if (_navigatingToPath)
            return;

        _navigatingToPath = true;
        try
        {

            if (string.IsNullOrWhiteSpace(path))
                path = "home";

            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Reached only for paths made of slashes alone, such as "//".
            if (parts.Length == 0) return;

            // Root pages are matched by the first segment's tag.
            var item = vm.FindItemByTag(parts[0]);

            Log.Logger.Verbose("Navigating to {tag}", item.Tag);

            var currentView = vm.CurrentPageView;

            // Climbs to the root so the check below compares root page instances and not a nested
            // child.
            while (currentView != null && currentView.Parent != null)
                currentView = currentView.Parent;

            // only navigate if this is not the current page or no deep nesting
            if (parts.Length <= 1 || currentView != item.Instance)
                NavigationView.Navigate(item.ViewType, item.Instance);

            // Each remaining segment is resolved against the view model found for the previous
            // one.
            var parentView = item.Instance;
            for (int i = 1; i < parts.Length && parentView != null; i++)
            {
                var seg = parts[i];

                var isFinalSegment = (i == parts.Length - 1);

                // First, check if the child already exists on the current parent
                IPageViewModel? childView;

                // A child with the same page name is reused, so an intermediate level keeps its
                // instance and state.
                var reuse =
                    parentView.CurrentChildView != null &&
                    parentView.CurrentChildView.PageName == seg;

                if (reuse)
                {
                    childView = parentView.CurrentChildView;
                }
                else
                {
                    // The new child is stored as the parent's CurrentChildView, which lets
                    // NavigationView_OnNavigating find it by walking down from the root.
                    childView = parentView.GetChildView(seg, isFinalSegment ? state : null);
                    parentView.CurrentChildView = childView;
                }


                // A segment with no matching child ends the walk, and any later segments are
                // ignored.
                if (childView == null)
                    break;



                // Navigate to new children and always to the final segment
                if (!reuse || isFinalSegment)
                {
                    Log.Logger.Verbose("Navigating to subitem {tag}", childView.Path);
                    // Reused intermediate levels are not navigated again; new levels and the final
                    // segment always are.
                    NavigationView.NavigateWithHierarchy(childView.GetType(), childView);
                }

                parentView = childView;
            }

            // Ensure that an old CurrentChildView on the last page does not interfere with further navigation
            if (parentView != null)
                parentView.CurrentChildView = null;
        }
        finally
        {
            // Resetting in finally keeps later navigation possible even if a step above throws.
            _navigatingToPath = false;
        }
}


    /// <summary>
    /// Re-entrancy guard shared by NavigateToPath, the property change handler and the Navigating
    /// and Navigated handlers.
    /// </summary>
    private bool _navigatingToPath = false;

    /// <summary>
    /// The handler runs synchronously on the UI thread. The text comes from Message, then the
    /// exception's message, then a fixed fallback.
    /// </summary>
    public void Receive(ApplicationError message)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                // Ignore TaskCanceledException errors
                if (message.Exception is TaskCanceledException)
                {
                    Log.Logger.Debug("Task was canceled, ignoring error message");
                    return;
                }

                var exceptionMessage = message.Message ?? message.Exception?.Message;

                // A scoped error only shows when CurrentPath starts with the scope; scope
                // "catlets" shows on "catlets/x" but not on "home".
                if (!string.IsNullOrWhiteSpace(message.Scope))
                {
                    if (DataContext is not ShellViewModel vm)
                        return;

                    if (vm.CurrentPath == null || !vm.CurrentPath.StartsWith(message.Scope))
                    {
                        Log.Logger.Debug("Ignoring error message for scope {scope} in current path {currentPath}", message.Scope, vm.CurrentPath);
                        return;
                    }
                }

                _notificationService?.ShowError(exceptionMessage ?? "An error occurred", message.Exception);

            });
        }
        catch (Exception ex)
        {
            // Failures while showing the error are logged here instead of reaching the sender.
            Log.Logger.Error(ex, "Failed to handle application error.");
        }
    }

    /// <summary>
    /// Gives the page about to be shown the view model instance from the shell hierarchy, not a new
    /// one.
    /// </summary>
    private void NavigationView_OnNavigating(NavigationView sender, NavigatingCancelEventArgs args)
    {
        if (DataContext is not ShellViewModel vm) return;
        if (args.Page is not Page page) return;

        // we are using page navigation for certain views only.
        // Cancel all others, so they won't update our view model.
        if (!_navigatingToPath && vm.InstallationMode)
        {
            args.Cancel = true;
            return;
        }

        var pageType = args.Page.GetType();
        // The page's ViewModel property type tells which view model type it needs; pages without
        // that property are left as they are.
        var navPropertyInfo = pageType.GetProperty("ViewModel");
        if (navPropertyInfo == null)
            return;


        Log.Logger.Verbose("Synchronizing ViewModel for page type {pageType}", pageType);


        var vmType = navPropertyInfo.PropertyType;

        // A match means a root page; otherwise the page is nested and its view model is found by
        // walking down the child chain.
        var navItem = vm.FindItemByType(vmType);

        // This is a root page - use its viewmodel directly
        if (navItem != null)
        {
            Log.Logger.Verbose("Assigning navitem instance {instance}", navItem.Instance.Instance);
            page.DataContext = navItem.Instance;

            if (!_navigatingToPath)
            {
                // For CurrentPath "projects/abc", isDeep is true and head is "projects".
                var isDeep = vm.CurrentPath?.Split('/').Length > 1;
                var head = vm.CurrentPath?.Split('/').FirstOrDefault();

                // Override automatic framed back-navigation when the current path is deep inside this module.
                // Reset the navitem and re-anchor to its root by navigating again.
                if (_isBackNavigating || !isDeep || navItem.Instance.Path != head)
                    return;

                // The framed navigation is cancelled and replaced by a fresh navigation to the
                // root. Clearing the journal drops the deeper history, _isBackNavigating stops the
                // replacement's own Navigating event from doing this again, and _navigatingToPath
                // keeps the CurrentPath change from running NavigateToPath.
                args.Cancel = true;
                _isBackNavigating = true;
                _navigatingToPath = true;
                try
                {
                    navItem.Instance.CurrentChildView = null;
                    NavigationView.ClearJournal();
                    vm.CurrentPath = navItem.Tag;
                    NavigationView.Navigate(navItem.ViewType, navItem.Instance);
                }
                finally
                {
                    _navigatingToPath = false;
                    _isBackNavigating = false;
                }

                return;
            }
        }
        else
        {
            // Starts from the root of the current view, then follows CurrentChildView links down
            // to the view model whose type the page asks for.
            var currentView = vm.CurrentPageView;
            while (currentView != null && currentView.Parent != null)
                currentView = currentView.Parent;

            // Caps the walk at 20 steps so a cyclic child chain cannot loop forever.
            int watchDog = 0;
            // walk down the hierarchy to find the correct viewmodel for this view
            while (currentView != null)
            {

                if (currentView.GetType() == vmType)
                {
                    Log.Logger.Verbose("Assigning current view {currentView} to page", currentView.Instance);
                    page.DataContext = currentView;

                    if (_navigatingToPath)
                        break;
                    // For navigation not started by NavigateToPath, the matched view becomes the
                    // end of the chain, so a stale child is not reused later.
                    currentView.CurrentChildView = null;
                    break;
                }

                currentView = currentView.CurrentChildView;
                // Just in case to avoid infinite loops

                if (++watchDog > 20)
                {
                    Log.Logger.Error("Deep loop detected in navigation view model assignment, breaking after 20 iterations");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The item is matched by view type; a message for an item not in the list changes nothing.
    /// </summary>
    public void Receive(NavigationItemVisibilityChanged message)
    {
        var navItem = NavigationItems.FirstOrDefault(x => x.TargetPageType == message.Item.ViewType);
        if (navItem != null)
        {
            navItem.Visibility = message.Item.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Records the shown page's view model and, outside path navigation, writes its Path into
    /// CurrentPath with the guard set, so the property change does not navigate again.
    /// </summary>
    private void NavigationView_OnNavigated(NavigationView sender, NavigatedEventArgs args)
    {
        if (args.Page is not Page page)
            return;
        if (page.DataContext is not IPageViewModel viewElement)
            return;
        if (DataContext is not ShellViewModel vm)
            return;

        vm.CurrentPageView = viewElement;

        if (_navigatingToPath)
            return;


        _navigatingToPath = true;
        vm.CurrentPath = viewElement.Path;
        _navigatingToPath = false;
    }

    /// <summary>
    /// Set only while NavigationView_OnNavigating re-anchors a module to its root.
    /// </summary>
    private bool _isBackNavigating = false;

    public void Receive(NavigateBackMessage message)
    {
        // The control's back navigation; the InPageBackHandler set in the constructor is part of
        // that control's handling.
        NavigationView.GoBack();
    }


    /// <summary>
    /// Undoes the registrations made in ShellView_OnLoaded, so an unloaded view gets no messages or
    /// path changes.
    /// </summary>
    private void ShellView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Unregister<ApplicationError>(this);
        WeakReferenceMessenger.Default.Unregister<NavigationItemVisibilityChanged>(this);
        WeakReferenceMessenger.Default.Unregister<NavigateBackMessage>(this);
        if (DataContext is ShellViewModel vm)
        {
            vm.PropertyChanged -= ViewModelOnPropertyChanged;
        }
    }

    /// <summary>
    /// Registers for messages and view model changes only while loaded, then shows the view
    /// model's current path.
    /// </summary>
    private void ShellView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // These pair with the Unregister calls on Unloaded, so each load registers once.
        WeakReferenceMessenger.Default.Register<ApplicationError>(this);
        WeakReferenceMessenger.Default.Register<NavigationItemVisibilityChanged>(this);
        WeakReferenceMessenger.Default.Register<NavigateBackMessage>(this);

        if (DataContext is ShellViewModel vm)
        {
            // Removed first, since OnDataContextChanged may already have attached it.
            vm.PropertyChanged -= ViewModelOnPropertyChanged;
            vm.PropertyChanged += ViewModelOnPropertyChanged;
            NavigateToPath(vm, vm.CurrentPath, vm.PathState);
        }
    }
}
