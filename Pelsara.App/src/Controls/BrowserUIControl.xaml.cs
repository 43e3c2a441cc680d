/*
 * Shows the current page view model's UI in a WebView2 and serves that UI from an embedded ui.zip
 * archive. On first load the control reads the base URI and opens the archive. Each time the
 * DataContext becomes a different page view model, it builds and configures a new WebView2. It
 * then answers requests to the local host from the archive, or with a 404. Script reaches this
 * control through the bridge host object, and the methods that read or command the DataContext
 * marshal onto the UI dispatcher and take _lock. Messenger notifications for page state, account
 * changes and suspend/resume are forwarded to the page as short string messages.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Pelsara.App.Framework.BrowserBridge;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace Pelsara.App.Controls;

public partial class BrowserUIControl : IRecipient<PageStateChanged>, IBridgeOwner,
    IRecipient<ApplicationMessage>, IRecipient<AccountChanged>
{
    /// <summary>
    /// Created with this control as its owner and exposed to script as "bridge"; SyncPage keeps its
    /// page path and instance current.
    /// </summary>
    private readonly BrowserAppBridge _bridge;
    /// <summary>
    /// Held inside the dispatcher callbacks that read the DataContext or post page-state messages,
    /// so those sections don't interleave.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Cleared only at the end of a successful first Loaded, so a missing configuration makes a
    /// later Loaded try again.
    /// </summary>
    private bool _firstLoad = true;
    /// <summary>
    /// Stays open for the control's lifetime because every resource request reads from it; if it is
    /// null, every request gets the 404 response.
    /// </summary>
    private ZipArchive? _componentArchive;
    private Uri? _baseUri;
    private IConfiguration? _configuration;
    private ISystemInfoService? _systemInfoService;
    private IAccountService? _accountService;
    private ISettings? _settings;
    /// <summary>
    /// Taken from application resources in InitAsync; WebViewEnvironment and every resource
    /// response depend on it.
    /// </summary>
    private WebViewEnvironmentProvider? _environmentProvider;

    /// <summary>
    /// The view model the current browser was built for, compared by reference so a repeated
    /// DataContext change for it doesn't rebuild the browser.
    /// </summary>
    private ViewModels.Pages.IPageViewModel? _boundPageView;
    
    public BrowserUIControl()
    {
        _bridge = new BrowserAppBridge(this);
        InitializeComponent();
    }

    /// <summary>
    /// GetRequiredService throws if any service is missing; Loaded calls this when the
    /// application's services are available.
    /// </summary>
    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
        _configuration = serviceProvider.GetRequiredService<IConfiguration>();
        _systemInfoService = serviceProvider.GetRequiredService<ISystemInfoService>();
        _accountService = serviceProvider.GetRequiredService<IAccountService>();
        _settings = serviceProvider.GetRequiredService<ISettings>();
    }

    private void BrowserPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (global::Windows.ApplicationModel.DesignMode.DesignModeEnabled)
        {
            return;
        }

        if (!_firstLoad)
            return;

        // Without application services, any dependencies already set by an earlier direct call are
        // kept, and only a missing configuration is fatal.
        if (App.Instance?.Services != null)
        {
            InitializeDependencies(App.Instance?.Services!);
        }

        if (_configuration == null)
            throw new InvalidOperationException("Configuration not found");

        // Resources are served only for the fixed pelsara-app.local.ui filter, so a configured
        // uiSource on another host gets no archive content.
        _baseUri = new Uri(_configuration["uiSource"] ?? "http://pelsara-app.local.ui/");

        try
        {
            //load component archive
            var uiResource = Application.GetResourceStream(new Uri("ui.zip", UriKind.Relative));
            // A null stream or any failure here leaves _componentArchive null and is only logged,
            // not rethrown.
            if (uiResource != null)
            {
                _componentArchive = new ZipArchive(uiResource.Stream, ZipArchiveMode.Read);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to load component archive.");
        }

        _firstLoad = false;
    }
    
    public CoreWebView2Environment? WebViewEnvironment => _environmentProvider?.WebViewEnvironment;

    /// <summary>
    /// Not awaited by CreatePageBrowser, so the control swap and SyncPage run before CoreWebView2
    /// exists. Every failure ends in the catch, which logs it and broadcasts WebViewInitFailed.
    /// </summary>
    private async void InitAsync(WebView2 webView, string page)
    {
        try
        {

            _environmentProvider = Application.Current.FindResource("WebViewEnvironmentProvider")
                as WebViewEnvironmentProvider;
           
            // A resource of another type gives null here, and the dereference throws into the
            // catch below.
            await _environmentProvider!.EnsureReady();
            await webView.EnsureCoreWebView2Async(_environmentProvider.WebViewEnvironment);

            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webView.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;

            // Only requests to this host reach CoreWebView2_WebResourceRequested; everything else
            // loads normally.
            webView.CoreWebView2.AddWebResourceRequestedFilter(
                "http://pelsara-app.local.ui/*",
                CoreWebView2WebResourceContext.All);

            webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            
            var path = string.IsNullOrEmpty(page) ? page : page.TrimEnd('/') + '/';
            webView.Source = new Uri(_baseUri, new Uri(path, UriKind.Relative));

            webView.CoreWebView2.AddHostObjectToScript("bridge", _bridge);

            // Each new browser runs this method again, and WeakReferenceMessenger rejects a second
            // registration of the same recipient and message type, so each registration is checked
            // first.
            if (!WeakReferenceMessenger.Default.IsRegistered<PageStateChanged>(this))
            {
                WeakReferenceMessenger.Default.Register<PageStateChanged>(this);
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<ApplicationMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ApplicationMessage>(this);
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<AccountChanged>(this))
            {
                WeakReferenceMessenger.Default.Register<AccountChanged>(this);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Fatal(ex, "Failed to init page control.");
            WeakReferenceMessenger.Default.Send(new WebViewInitFailed());
        }
    }

    /// <summary>
    /// Repeats the sync once the document has loaded, because earlier syncs may run before
    /// CoreWebView2 exists or before the page listens.
    /// </summary>
    private void CoreWebView2_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        SyncPage();
    }

    /// <summary>
    /// Answers requests synchronously from the archive; the deferral is completed when it is
    /// disposed at the end of the method.
    /// </summary>
    private void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        using var deferral = e.GetDeferral();

        var uri = new Uri(e.Request.Uri);
        // For example, "/settings/" becomes "settings/", which has no extension and so becomes
        // "settings/index.html"; the root becomes "index.html".
        var path = uri.AbsolutePath.TrimStart('/');
        if (Path.GetExtension(path) == "")
        {
            // directory
            path = Path.Combine(path, "index.html");
        }

        // Path.Combine can insert a backslash, e.g. "settings" gives "settings\index.html", but
        // zip entry names use forward slashes.
        path = path.Replace("\\", "/");

        var componentResource = _componentArchive?.GetEntry(path);
        if (componentResource != null)
        {
            using var contentStream = componentResource.Open();
            // The preallocated buffer is sized from the entry's uncompressed length. CopyTo writes
            // over it and leaves the position at the end, so it is rewound for the response.
            var resourceStream = new MemoryStream(new byte[componentResource.Length]);
            contentStream.CopyTo(resourceStream);
            resourceStream.Position = 0;

            // With no environment yet, the response and e.Response stay null.
            var response = WebViewEnvironment?.CreateWebResourceResponse(
                resourceStream,
                200,
                "Ok",
                null);

            response?.Headers.AppendHeader("Content-Type", MimeTypes.FindForFile(path));
            // 31536000 seconds is 365 days, so the browser may reuse archive content for a year.
            response?.Headers.AppendHeader("Cache-Control", "max-age=31536000"); 

            e.Response = response;
        }
        else
        {
            // Any path with no archive entry, or any request while the archive is null, gets this
            // 404.
            e.Response = WebViewEnvironment?.CreateWebResourceResponse(null, 404, "NotFound", null);
        }
    }

    /// <summary>
    /// Messages can arrive on any thread, so the post is done on the UI thread; the string carries
    /// no state.
    /// </summary>
    public void Receive(PageStateChanged message)
    {
        Dispatcher.Invoke(() =>
        {
            if (ContentPresenter.Content is not WebView2 webView) return;

            webView.CoreWebView2?.PostWebMessageAsString("pageStateChanged");
        });
    }

    /// <summary>
    /// Runs on the UI thread and returns the view data when the DataContext is an
    /// IViewDataProvider, otherwise null.
    /// </summary>
    public object? GetPageState()
    {
        return Dispatcher.Invoke<object?>(() =>
        {
            lock (_lock)
            {
                return DataContext is ViewModels.Pages.IViewDataProvider viewPageProvider
                    ? viewPageProvider.GetViewData()
                    : null;
            }
        });
    }

    public async ValueTask<SystemInfo> GetSystemInfo()
    {
        if (_systemInfoService is null)
            throw new InvalidOperationException("SystemInfoService not found");

        // Gives the cached lookup 5000 ms before the token is cancelled.
        using var cts = new CancellationTokenSource(5000);
        return await _systemInfoService.GetCachedSystemInfo(cts.Token);
    }

    public Services.UserInfo GetUserInfo()
    {
        return Services.UserInfo.CurrentUserInfo();
    }

    /// <summary>
    /// If the account service is missing, both status flags are false and the identity fields are
    /// null; analytics opt-out defaults to false without settings.
    /// </summary>
    public AccountInfoData GetAccountInfo()
    {
        var info = _accountService?.Account;
        return new AccountInfoData(
            _accountService?.Status == AccountStatus.SignedIn,
            _accountService?.Status == AccountStatus.SigningIn,
            info?.DisplayName, info?.Email, info?.UserId,
            _settings?.AnalyticsOptOut ?? false);
    }

    public void Receive(AccountChanged message)
    {
        Dispatcher.Invoke(() =>
        {
            if (ContentPresenter.Content is not WebView2 webView) return;
            // Sent before "pageStateChanged", so the page hears about the account change first.
            webView.CoreWebView2?.PostWebMessageAsString("accountChanged");
            webView.CoreWebView2?.PostWebMessageAsString("pageStateChanged");
        });
    }

    /// <summary>
    /// Blocks the calling thread until the view model has handled the command; it is dropped when
    /// the DataContext isn't an IViewDataProvider.
    /// </summary>
    public void SendCommand(string command, string data)
    {
        Dispatcher.Invoke(() =>
        {
            lock (_lock)
            {
                if (DataContext is ViewModels.Pages.IViewDataProvider viewPageProvider)
                    viewPageProvider.HandleCommand(command, data);
            }
        });
    }

    public void PageInSync()
    {
        try
        {
            // ApplicationIdle priority makes this wait until the dispatcher has no more urgent
            // work. CompletePageNavigation is only sent when both a page view model and a browser
            // are present.
            Dispatcher.Invoke(() =>
            {
                if (DataContext is not ViewModels.Pages.IPageViewModel pageView)
                    return;

                if (ContentPresenter.Content is not WebView2 webView)
                    return;

                lock (_lock)
                {
                    webView.CoreWebView2?.PostWebMessageAsString("pageStateChanged");
                }

                WeakReferenceMessenger.Default.Send(new CompletePageNavigation(pageView.Path));
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to sync page.");
        }
    }
    
    /// <summary>
    /// Gives the bridge the new path and instance before posting "pageChanged", so the page reads
    /// the current values.
    /// </summary>
    public void SyncPage()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                lock (_lock)
                {
                    if (DataContext is not ViewModels.Pages.IPageViewModel pageView)
                        return;

                    if (ContentPresenter.Content is not WebView2 webView)
                        return;

                    _bridge.SetPageInfo(pageView.Path, pageView.Instance);
                    webView.CoreWebView2?.PostWebMessageAsString("pageChanged");
                }
            });
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to sync page.");
        }
    }

    private void BrowserPage_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other DataContext is ignored and leaves the current browser in place.
        if (e.NewValue is not ViewModels.Pages.IPageViewModel pageView)
            return;

        // Same VM with a live browser → keep it. Rebuilding here would tear down and
        // re-add a Win32 child window.
        if (ReferenceEquals(_boundPageView, pageView)
            && ContentPresenter.Content is WebView2)
            return;

        _boundPageView = pageView;
        CreatePageBrowser(pageView);
    }

    private void CreatePageBrowser(ViewModels.Pages.IPageViewModel pageView)
    {
        var page = new WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.Transparent
        };

        // Starts configuring the new browser before the old one is disposed and replaced.
        InitAsync(page, pageView.Path);

        if (ContentPresenter.Content is WebView2 oldPage)
        {
            oldPage.Dispose();
            ContentPresenter.Content = null;
        }
        ContentPresenter.Content = page;
        // The bridge gets the page info now even though the post is skipped while CoreWebView2 is
        // null.
        SyncPage();
    }

    private void BrowserUIControl_OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.Pages.IViewDataProvider viewPageProvider)
            viewPageProvider.HandleCommand("focus", null);
    }

    private void BrowserUIControl_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!(ContentPresenter.Content is WebView2 webView))
            return;

        // The values are boxed booleans, hence Equals. Hiding the control only notifies the page,
        // and showing it resumes a browser that a WillSuspend may have suspended.
        if (e.NewValue.Equals(false) && e.OldValue.Equals(true))
        {
            webView.CoreWebView2?.PostWebMessageAsString("pageDeactivated");
        }
        else if (e.NewValue.Equals(true) && e.OldValue.Equals(false))
        {
            webView.CoreWebView2?.Resume();
        }
    }

    public void Receive(ApplicationMessage message)
    {
        switch (message.Type)
        {
            case ApplicationMessageType.WillSuspend:
                if (ContentPresenter.Content is WebView2 webView)
                {
                    // The suspend result isn't awaited or checked.
                    webView.CoreWebView2?.TrySuspendAsync();
                }
                break;
            case ApplicationMessageType.WillResume:
                if (ContentPresenter.Content is WebView2 w)
                {
                    w.CoreWebView2?.Resume();
                }
                break;
        }
    }
}
