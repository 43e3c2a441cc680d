/*
 * Drives the startup screen: each activation polls once per second until the startup page reports
 * its browser ready, then warms the system-info cache and sends the message that opens the shell.
 * A WebViewInitFailed message or a minute without a ready browser sets WebViewFailed, which stops
 * polling and swaps the progress indicator for the helper panel. An exception still opens the
 * shell, then reports the error.
 */
using System;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels;

public partial class StartupViewModel: ViewModelBase,IContentView,IRecipient<WebViewInitFailed>
{
    private readonly ISystemInfoService _systemInfoService;
    private readonly ILogger _logger;
    /// <summary>
    /// Kept in a field so the success path can dispose and null it early; each run of CheckStartup
    /// replaces it with a new timer.
    /// </summary>
    private PeriodicTimer? _startupCheckTimer;

    public StartupPageViewModel StartupPage;
    
    [ObservableProperty] private bool _webViewFailed;
    [ObservableProperty] private Visibility _progressVisibility = Visibility.Hidden;
    [ObservableProperty] private Visibility _webViewHelperVisibility = Visibility.Hidden;

    public StartupViewModel(IMessenger messenger, ISystemInfoService systemInfoService,
        ILogger logger) : base(messenger)
    {
        _systemInfoService = systemInfoService;
        _logger = logger;

        StartupPage = new StartupPageViewModel(messenger, _logger);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        CheckStartup();
    }

    /// <summary>
    /// Runs as async void from OnActivated, so nothing awaits it and every exception has to be
    /// caught here.
    /// </summary>
    private async void CheckStartup()
    {
        try
        {
            // Its token is never passed to the wait; the loop only reads IsCancellationRequested,
            // so it gives up on the first tick after one minute, around the sixtieth check.
            using var startupTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            _startupCheckTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await _startupCheckTimer.WaitForNextTickAsync(CancellationToken.None))
            {
                _logger.LogDebug("Checking for startup state");
                // Checked before showing progress so that a failure reported between ticks is not
                // overwritten by the progress indicator.
                if (WebViewFailed)
                    break;
                ProgressVisibility = Visibility.Visible;
                if (!StartupPage.BrowserReady)
                {
                    if(startupTimeout.IsCancellationRequested)
                    {
                        WebViewFailed = true;
                        break;
                      
                    }
                    _logger.LogDebug("Browser not ready");
                    continue;
                }
                // trigger loading system info
                await _systemInfoService.GetCachedSystemInfo();
                _logger.LogDebug("Ready to open shell");
                Messenger.Send(new OpenShellMessage());

                _startupCheckTimer.Dispose();
                _startupCheckTimer = null;
                break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during startup");
            Messenger.Send(new OpenShellMessage());
            Messenger.Send(new ApplicationError(ex));

        }
        finally
        {
            // Every exit stops the timer, not only the success path above.
            _startupCheckTimer?.Dispose();
        }

    }

    /// <summary>
    /// Generated change hook for WebViewFailed; it keeps the two panels exclusive, so after each
    /// change exactly one of progress and helper is visible.
    /// </summary>
    partial void OnWebViewFailedChanged(bool value)
    {
        if (value)
        {
            ProgressVisibility = Visibility.Hidden;
            WebViewHelperVisibility = Visibility.Visible;
        }
        else
        {
            ProgressVisibility = Visibility.Visible;
            WebViewHelperVisibility = Visibility.Hidden;
        }
    }

    public void Receive(WebViewInitFailed message)
    {
        WebViewFailed = true;
    }
}
