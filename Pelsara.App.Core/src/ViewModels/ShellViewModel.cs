/*
 * Drives the main window: the navigation items, the current path and its section tabs, the client
 * connection picker and the pelsara-zero status indicator. Messenger messages feed it.
 * GotoPathMessage sets the path and forwards page state, InstallationModeMessage hides the pane,
 * CurrentPelsaraClientChanged reloads connections, and CatletSpecsSupportChanged toggles the
 * Specifications tab. OnActivated builds the navigation items first, because connection and
 * system-info checks only make those existing items visible. It then starts the cached status load
 * and a 10-second polling loop. Both share the flags `_hasLoadedInitialStatus` and
 * `_lastKnownStatus`. OnDeactivated disposes the timer, which ends the loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.Pages.Apps;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.App.ViewModels.Pages.Genes;
using Pelsara.App.ViewModels.Pages.Identities;
using Pelsara.App.ViewModels.Pages.Projects;
using Pelsara.App.ViewModels.Pages.Volumes;
using Pelsara.App.ViewModels.ViewData;
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.ViewModels;

public partial class ShellViewModel : ViewModelBase, ITransitioningView, IRecipient<GotoPathMessage>,
    IRecipient<InstallationModeMessage>, IRecipient<CurrentPelsaraClientChanged>,
    IRecipient<CatletSpecsSupportChanged>,INavigationViewParent
{
    /// <summary>
    /// Supplies the initial path on the first in-transition. Its shape matches the payload sent
    /// with the Elevate message, which carries `CurrentPath`.
    /// </summary>
    private readonly StartupAppState _elevatedAppState;
    private readonly ISystemInfoService _systemInfoService;
    private readonly IPelsaraConfigurationReaderService _configurationReader;
    private readonly UserInfo _userInfo;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly IViewModelFactory _vmFactory;
    private readonly IAccountService _accountService;

    /// <summary>
    /// Set only through CatletSpecsSupportChanged. Its change notifications make the bound tab
    /// strip rebuild, so the Specifications tab appears or disappears without a path change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSectionTabs))]
    [NotifyPropertyChangedFor(nameof(ShowSectionTabs))]
    private bool _specsSupported;

    /// <summary>
    /// Used both as a tab path and as a navigation target. Splitting it gives the segments
    /// ["catlets", "specs"].
    /// </summary>
    private const string SpecsPath = "catlets/specs";

    [RelayCommand]
    private void SelectSectionTab(string path)
    {
        // Ignores empty paths and the tab that is already showing, so clicking the selected tab
        // sends no message.
        if (string.IsNullOrEmpty(path) || CurrentPath == path) return;

        Messenger.Send(new GotoPathMessage(path.Split('/', StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// Rebuilt on every read and not cached. The view refreshes it through the notifications raised
    /// by `CurrentPath` and `SpecsSupported`.
    /// </summary>
    public SectionTab[] CurrentSectionTabs => BuildSectionTabs();

    /// <summary>
    /// True only when the current path exactly equals a tab path. With specs supported,
    /// "catlets/specs" shows the strip, but "catlets/123" hides it. "catlets" without specs support
    /// also hides it, because the tab list is empty.
    /// </summary>
    public bool ShowSectionTabs =>
        CurrentSectionTabs.Any(t => t.Path == CurrentPath);

    private SectionTab[] BuildSectionTabs()
    {
        // Chooses tabs by the first path segment. A null path, an unknown segment, or "catlets"
        // while specs are unsupported all fall to the empty default.
        var items = (CurrentPath?.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()) switch
        {
            "catlets" when SpecsSupported => [
                ("Catlets", "catlets"),
                ("Specifications", SpecsPath)
            ],
            "genes" => [
                ("Local Genes", "genes")
            ],
            "volumes" => [
                ("Virtual Disks", "volumes")
            ],
            "identities" => [
                ("pelsara Clients", "identities")
            ],
            _ => Array.Empty<(string Label, string Path)>()
        };

        // A tab is marked selected only on an exact path match, so "catlets/specs" selects
        // Specifications and not Catlets.
        return items
            .Select(d => new SectionTab(d.Label, d.Path, CurrentPath == d.Path))
            .ToArray();
    }

    public void Receive(CatletSpecsSupportChanged message)
    {
        SpecsSupported = message.Supported;
    }

    public ObservableCollection<ClientWithConfiguration> Connections { get; }

    [ObservableProperty]
    private ClientWithConfiguration? _currentConnection;

    /// <summary>
    /// Set while RefreshConnections assigns the selection, so OnCurrentConnectionChanged does not
    /// write that value back to the configuration reader.
    /// </summary>
    private bool _syncingConnection;

    /// <summary>
    /// Reloads the list and the selected client from the configuration reader. It also reveals the
    /// management tabs when at least one client exists.
    /// </summary>
    public void RefreshConnections()
    {
        Connections.ReplaceWith(_configurationReader.Clients);
        _syncingConnection = true;
        CurrentConnection = _configurationReader.CurrentClient;
        _syncingConnection = false;

        // Tabs are only ever made visible here. Removing every client does not hide them again.
        if (_configurationReader.Clients.Any())
            EnableManagementTabs();
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // Runs the refresh synchronously on the UI dispatcher because `Connections` and
        // `CurrentConnection` are view-bound.
        Application.Current.Dispatcher.Invoke(RefreshConnections);
    }

    [RelayCommand]
    private void OpenConnectionSettings()
    {
        Messenger.Send(new GotoPathMessage(new[] { "settings" }));
    }

    /// <summary>
    /// Re-evaluated when `PelsaraZeroInstalled` changes, through its NotifyPropertyChangedFor.
    /// Admin status raises no notification of its own.
    /// </summary>
    public bool CanElevateForSystemClient => PelsaraZeroInstalled && !_userInfo.IsAdmin;

    [RelayCommand]
    private void ElevateForSystemClient()
    {
        // Carries the current path as a StartupAppState, the same type whose `Path`
        // PrepareForInTransition reads on the first transition.
        Messenger.Send(new ApplicationMessage
        {
            Type = ApplicationMessageType.Elevate,
            Payload = new StartupAppState { Path = CurrentPath }
        });
    }

    public ShellViewModel(
        IMessenger messenger,
        StartupAppState elevatedAppState, 
        ISystemInfoService systemInfoService,
        IPelsaraConfigurationReaderService configurationReader,
        UserInfo userInfo,
        Microsoft.Extensions.Logging.ILogger log,
        IViewModelFactory vmFactory,
        IAccountService accountService)
        : base(messenger)
    {
        _elevatedAppState = elevatedAppState;
        _systemInfoService = systemInfoService;
        _configurationReader = configurationReader;
        _userInfo = userInfo;
        _log = log;
        _vmFactory = vmFactory;
        _accountService = accountService;
        // Starts empty and is filled by RefreshConnections during activation.
        Connections = new ObservableCollection<ClientWithConfiguration>();
    }

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private int _paneWidth = 180;

    /// <summary>
    /// Stays empty until OnActivated. Before then FindItemByTag throws and the tag lookups find
    /// nothing.
    /// </summary>
    [ObservableProperty]
    private INavigationItem[] _navigationItems = [];

    /// <summary>
    /// Each change deactivates the previous page and activates the new one, in
    /// OnCurrentPageViewChanged.
    /// </summary>
    [ObservableProperty]
    private IPageViewModel? _currentPageView;


    /// <summary>
    /// Slash-separated. Its first segment is matched against navigation item tags, for example
    /// "catlets/specs" maps to the "catlets" item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSectionTabs))]
    [NotifyPropertyChangedFor(nameof(ShowSectionTabs))]
    private string? _currentPath;

    /// <summary>
    /// Holds the state of the last accepted GotoPathMessage, which may be null.
    /// </summary>
    [ObservableProperty]
    private object? _pathState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanElevateForSystemClient))]
    private bool _pelsaraZeroInstalled;

    /// <summary>
    /// Null means not installed or not yet known. UpdateStatusText treats null the same as false
    /// and shows "Stopped" when installed.
    /// </summary>
    [ObservableProperty]
    private bool? _pelsaraZeroRunning;

    [ObservableProperty]
    private string _pelsaraZeroStatusText = "Checking...";

    [ObservableProperty]
    private string _pelsaraZeroStatusColor = "Gray";

    private PeriodicTimer? _statusTimer;
    /// <summary>
    /// The running state from the last check. A poll acts only when a fresh check differs from it.
    /// </summary>
    private bool _lastKnownStatus;
    /// <summary>
    /// Gates polling and keeps the status text at "Checking..." until it is set. It is set even
    /// when the initial load fails.
    /// </summary>
    private bool _hasLoadedInitialStatus;

    protected override void OnActivated()
    {
        // The five management items start hidden. Only Dashboard, Apps and Settings are visible
        // before a client or pelsara-zero is detected.
        NavigationItems =
        [
            new NavigationItem<DashboardViewModel>(this)
                { Title = "Dashboard", Icon = IconType.Home, Tag = "home" },
            new NavigationItem<CatletsViewModel>(this)
                { Title = "Catlets", Icon = IconType.Catlets, Tag = "catlets", Visible = false },
            new NavigationItem<GenesViewModel>(this)
                { Title = "Genes", Icon = IconType.Genes, Tag = "genes", Visible = false },
            new NavigationItem<VolumesViewModel>(this)
                { Title = "Volumes", Icon = IconType.Volumes, Tag = "volumes", Visible = false },
            new NavigationItem<ProjectsViewModel>(this)
                { Title = "Projects", Icon = IconType.Projects, Tag = "projects", Visible = false },
            new NavigationItem<IdentitiesViewModel>(this)
                { Title = "Identities", Icon = IconType.Identities, Tag = "identities", Visible = false },
            new NavigationItem<AppsViewModel>(this)
                { Title = "Apps", Icon = IconType.Apps, Tag = "apps" },
            new NavigationItem<SettingsViewModel>(this)
                { Title = "Settings", Icon = IconType.Settings, Tag = "settings" },
        ];

        base.OnActivated();

        RefreshConnections();

        // Installation mode may already be on before activation, when its change handler ran.
        // Re-running the handler applies the pane and busy state again.
        if (InstallationMode)
        {
            // Re-apply installation mode-specific changes
            OnInstallationModeChanged(InstallationMode);
        }

        // Initialize pelsara-zero status by loading cached system info immediately
        _ = InitializePelsaraZeroStatus();

        // Start status polling
        _ = StartStatusPolling();

        InitializeAccount();
    }

    private void InitializeAccount()
    {
        // Fire-and-forget. Neither the result nor any failure of the silent sign-in is observed
        // here.
        _ = _accountService.TrySilentSignInAsync();
    }

    public async void PrepareForInTransition()
    {
        // Being async void, any exception must be caught here. Otherwise it would surface on the
        // synchronization context instead of being logged.
        try
        {
            // currentPath is not set for first transition
            if (_firstInit)
            {
                _firstInit = false;

                // The supplied path wins; otherwise the existing path or "home" is used. For
                // example, a blank or null path gives "home", and "catlets/specs" is used as is.
                CurrentPath = string.IsNullOrWhiteSpace(_elevatedAppState.Path) ? (CurrentPath ?? "home") : _elevatedAppState.Path;
                _log.LogDebug("Startup - will navigate to {currenPath}", CurrentPath);
            }

            try
            {
                // Caps the cached system-info wait at 5 seconds. A timeout lands in the inner
                // catch, so the transition still proceeds.
                using var cts = new CancellationTokenSource(5000);
                var systemInfo = await _systemInfoService.GetCachedSystemInfo(cts.Token);

                EnableManagementTabsIfAvailable(systemInfo.InstalledApps.Contains("pelsara-zero"));
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "could not check/enable catlet page");
            }


            // call back that shell is ready to do the transition
            _log.LogDebug("Confirm to be ready for transition");
            // Raised even when the system-info check failed, because the inner catch absorbs that
            // failure. Only an error outside it prevents the signal.
            ReadyForTransition?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            _log.LogDebug(e,"Error in prepare for in transition");
        }
    }

    public void SelectCurrentView(string tag)
    {
        // Throws if no item has this tag, because FindItemByTag uses First.
        var navigationItem = FindItemByTag(tag);

        CurrentPageView = navigationItem.Instance;

        if (CurrentPath == null)
        {
            CurrentPath = tag;
            return;
        }
        // Keeps deeper paths under the same section. Selecting "catlets" on "catlets/specs" keeps
        // the path, while selecting "genes" resets it to "genes".
        var segments = CurrentPath.Split("/");
        if (segments.FirstOrDefault() != tag)
        {
            CurrentPath = tag;
        }

    }

    /// <summary>
    /// Cleared by the first PrepareForInTransition, so the startup path is applied only once.
    /// </summary>
    private bool _firstInit = true;

    [ObservableProperty]
    private bool _installationMode;

    private void EnableManagementTabsIfAvailable(bool pelsaraZeroInstalled)
    {
        // Either an installed pelsara-zero or any configured client is enough to reveal the tabs.
        if (pelsaraZeroInstalled || _configurationReader.Clients.Any())
            EnableManagementTabs();
    }

    private void EnableManagementTabs()
    {
        // The same five tags that OnActivated creates hidden. A tag with no matching item is
        // skipped.
        foreach (var tag in new[] { "catlets", "genes", "volumes", "projects", "identities" })
        {
            var navItem = NavigationItems.FirstOrDefault(x => x.Tag == tag);
            if (navItem != null) navItem.Visible = true;
        }
    }

    public INavigationItem FindItemByTag(string tag)
    {
        // Throws InvalidOperationException when no tag matches, unlike FindItemByType, which
        // returns null.
        return NavigationItems
            .First(x => x.Tag == tag);
    }

    public INavigationItem? FindItemByType(Type type)
    {
        return NavigationItems
            .FirstOrDefault(x => x.ViewType == type);
    }

    public void PrepareForOutTransition()
    {
        // Busy stays on from the start of the out-transition until EndOutTransition clears it.
        IsBusy = true;
    }

    public void EndOutTransition()
    {
        IsBusy = false;
    }


    public void Receive(GotoPathMessage message)
    {
        // While installing, navigation requests are dropped, so neither the path nor the state
        // changes.
        if (InstallationMode)
        {
            _log.LogDebug("Received goto path message in installation mode {@message}", message);
            // No actual navigation in installation mode - just ignore the message
            return;
        }
        // Assigned before `CurrentPath`, so handlers of the path change already see the matching
        // state.
        PathState = message.State;
        CurrentPath = message.Path;
        var firstSegment = message.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // State goes to the page of the first segment only. "catlets/specs" with state reaches the
        // catlets page, and an unknown segment forwards nothing.
        if (message.State != null && firstSegment != null)
        {
            var item = NavigationItems
                .FirstOrDefault(x => x.Tag == firstSegment);
            item?.Instance.SetNavigationTarget(message.State);
        }
    }

    public void Receive(InstallationModeMessage message)
    {
        _log.LogDebug("Received installation mode message {@message}", message);
        InstallationMode = message.ActiveInstallation;
    }

    public void VisibleChanged(INavigationItem item)
    {
        // notify views to refresh
        Messenger.Send(new NavigationItemVisibilityChanged(item));
    }

    public TViewModel CreateViewModel<TViewModel>() where TViewModel : class, IPageViewModel
    {
        // Page view models come from the injected factory, which NavigationItem instances reach
        // through this parent.
        return _vmFactory.CreateViewModel<TViewModel>();
    }


    private async Task StartStatusPolling()
    {
        // A 10-second period. The first check therefore runs about 10 seconds after activation.
        _statusTimer = new PeriodicTimer(TimeSpan.FromSeconds(10)); // Check every 10 seconds

        try
        {
            // The loop ends when OnDeactivated disposes the timer, which makes the wait return
            // false.
            while (await _statusTimer.WaitForNextTickAsync())
            {
                // Only do polling checks after initial cached data has been loaded
                if (_hasLoadedInitialStatus)
                {
                   // Check actual pelsara-zero status
                   var isRunning = CheckPelsaraZeroRunning();

                   // Only update and invalidate cache if status actually changed
                   if (isRunning != _lastKnownStatus)
                   {
                       // Update properties on UI thread
                       Application.Current.Dispatcher.Invoke(() =>
                       {
                           // Updated on the UI thread, while the comparison above reads it from
                           // the polling thread.
                           _lastKnownStatus = isRunning;
                           PelsaraZeroRunning = isRunning;
                       });

                       UpdateStatusText();

                       // Invalidate cache in background when status changes
                       _ = Task.Run(async () =>
                       {
                           try
                           {
                               // After a detected change, the system information is refreshed and
                               // re-read in the background. UpdateStatusFromSystemInfo then takes
                               // the running flag from that data and may replace the value set by
                               // the direct check.
                               await _systemInfoService.UpdateSystemInformation(CancellationToken.None);
                               await UpdateStatusFromSystemInfo();
                           }
                           catch (Exception ex)
                           {
                               _log.LogDebug(ex, "Failed to update system info after status change");
                           }
                       });
                   }
                   
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when timer is disposed
        }
    }

    private bool CheckPelsaraZeroRunning()
    {
        return PelsaraZeroStatus.IsRunning(_log);
    }

    /// <summary>
    /// Shows cached data fast: the installed flag first, then a direct running check only when
    /// installed, with a background refresh that is not re-read here.
    /// </summary>
    private async Task InitializePelsaraZeroStatus()
    {
        try
        {
            // First, try to get cached system info which is fast
            using var cts = new CancellationTokenSource(5000); // 5 second timeout for cached data
            var systemInfo = await _systemInfoService.GetCachedSystemInfo(cts.Token);

            // Update UI immediately with cached data
            Application.Current.Dispatcher.Invoke(() =>
            {
                PelsaraZeroInstalled = systemInfo.InstalledApps.Contains("pelsara-zero");
            });

            // If pelsara-zero is installed, check actual running status
            if (PelsaraZeroInstalled)
            {
                var isRunning = CheckPelsaraZeroRunning();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PelsaraZeroRunning = isRunning;
                    _lastKnownStatus = isRunning;
                });

                // Trigger an immediate update to get fresh data in the background
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _systemInfoService.UpdateSystemInformation(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _log.LogDebug(ex, "Failed to update system info on initialization");
                    }
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PelsaraZeroRunning = null;
                });
            }

            // Mark initial load as complete
            _hasLoadedInitialStatus = true;

            // Update status text after initial load
            UpdateStatusText();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Failed to initialize pelsara-zero status");
            // Mark as complete even on error to allow polling to eventually update
            _hasLoadedInitialStatus = true;
            UpdateStatusText();
        }
    }

    /// <summary>
    /// Unlike polling, this takes the running flag from the cached system info rather than a direct
    /// process check. On failure it only logs and leaves the status text unchanged.
    /// </summary>
    private async Task UpdateStatusFromSystemInfo()
    {
        try
        {
            using var cts = new CancellationTokenSource(5000);
            var systemInfo = await _systemInfoService.GetCachedSystemInfo(cts.Token);
            var installed = systemInfo.InstalledApps.Contains("pelsara-zero");

            // Mark initial load as complete once we have any data
            _hasLoadedInitialStatus = true;

            // Update properties
            Application.Current.Dispatcher.Invoke(() =>
            {
                PelsaraZeroInstalled = installed;

                if (installed)
                {
                    PelsaraZeroRunning = systemInfo.PelsaraZeroRunning;
                    _lastKnownStatus = systemInfo.PelsaraZeroRunning;
                }
                else
                {
                    PelsaraZeroRunning = null;
                }
            });

            UpdateStatusText();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Failed to get system info for pelsara-zero status");
        }
    }

    private void UpdateStatusText()
    {
        // Four outcomes: "Checking..." and "Not Installed" in gray, "Running" in green, and
        // "Stopped" in red, which also covers a null running state.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Show "Checking..." until we've loaded initial data from cache
            if (!_hasLoadedInitialStatus)
            {
                PelsaraZeroStatusText = "Checking...";
                PelsaraZeroStatusColor = "Gray";
                return;
            }

            if (!PelsaraZeroInstalled)
            {
                PelsaraZeroStatusText = "Not Installed";
                PelsaraZeroStatusColor = "Gray";
            }
            else
            {
                PelsaraZeroStatusText = PelsaraZeroRunning == true ? "Running" : "Stopped";
                PelsaraZeroStatusColor = PelsaraZeroRunning == true ? "#32D74B" : "#FF453A";
            }
        });
    }

    protected override void OnDeactivated()
    {
        // Disposing the timer ends the polling loop. Activating again creates a new timer and a
        // new loop.
        _statusTimer?.Dispose();
        base.OnDeactivated();
    }

    partial void OnCurrentConnectionChanged(ClientWithConfiguration? value)
    {
        // Skips values set by RefreshConnections and values already current, so only a user
        // selection is written back.
        if (_syncingConnection) return;
        if (Equals(value, _configurationReader.CurrentClient)) return;

        _configurationReader.SetCurrentClient(value);
    }

    partial void OnCurrentPageViewChanged(IPageViewModel? oldValue, IPageViewModel? newValue)
    {
        // Keeps exactly the displayed page active, provided pages change only through this
        // property.
        if (oldValue != null)
            oldValue.IsActive = false;

        if (newValue != null)
            newValue.IsActive = true;
    }

    public event EventHandler? ReadyForTransition;

    public event EventHandler<CancelTransitionEventArgs>? CancelTransition;

    /// <summary>
    /// An async void handler, so all work stays inside try/catch. The pane is hidden and busy is
    /// shown for the whole installation, then tabs and status are re-checked from cached system
    /// info.
    /// </summary>
    async partial void OnInstallationModeChanged(bool value)
    {
        try
        {
            if(value)
            {
                _log.LogDebug("Installation mode active");
                PaneWidth = 0;
                IsBusy = true;
            }
            else
            {
                _log.LogDebug("Installation mode inactive");
                PaneWidth = 180;
                IsBusy = false;
            }
            
            try
            {
                using var cts = new CancellationTokenSource(5000);

                var systemInfo = await _systemInfoService.GetCachedSystemInfo(cts.Token);
                // Cached system info may report pelsara-zero after installation finishes, which
                // reveals the management tabs without any configured client.
                EnableManagementTabsIfAvailable(systemInfo.InstalledApps.Contains("pelsara-zero"));
                await UpdateStatusFromSystemInfo();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "could not check/enable catlet page");
            }
        }
        catch (Exception e)
        {
            _log.LogDebug(e,"Error in installation mode changed handler");
        }
    }
}
