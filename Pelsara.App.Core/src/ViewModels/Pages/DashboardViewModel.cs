/*
 * Supplies the home page with its view data: whether catlets were created, whether setup is
 * complete, whether any client connection is configured, and a tutorial list fetched in the
 * background each time the page is activated. Page commands go first to the shared account
 * handler, then to the local cases, then to the base page. After tutorials load, setup completes
 * or the current client changes, a PageStateChanged message is sent so the page re-reads
 * GetViewData.
 */
using System.Threading;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels.Account;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows;

namespace Pelsara.App.ViewModels.Pages;

public class DashboardViewModel : PageViewModel, IRecipient<CurrentPelsaraClientChanged>
{
    private readonly ISettings _settings;
    private readonly ITutorialService _tutorialService;
    private readonly IPelsaraConfigurationReaderService _configurationReader;
    private readonly IAccountService _accountService;
    /// <summary>
    /// This stays null until a fetch succeeds and goes back to null when one fails; the view data
    /// then carries no tutorials.
    /// </summary>
    private List<Tutorial>? _cachedTutorials;

    public DashboardViewModel(
        IMessenger messenger,
        ILogger log, ISettings settings, ITutorialService tutorialService, 
        IPelsaraConfigurationReaderService configurationReader,
        IAccountService accountService)
        : base(messenger, log)
    {
        _settings = settings;
        _tutorialService = tutorialService;
        _configurationReader = configurationReader;
        _accountService = accountService;
        ShowHeader = false;
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // The refresh message is sent synchronously on the UI dispatcher thread, whatever thread
        // delivered the client change.
        Application.Current.Dispatcher.Invoke(() => Messenger.Send(new PageStateChanged()));
    }

    public override string PageName => "home";

    protected override void OnActivated()
    {
        base.OnActivated();
        // Activation does not wait for the tutorials: the page renders first and refreshes when
        // they arrive.
        _ = FetchTutorialsAsync();
    }

    private async Task FetchTutorialsAsync()
    {
        try
        {
            // Caps the fetch at five seconds; if the service observes the token, a timeout throws
            // and lands in the catch below.
            using var cts = new CancellationTokenSource(5000);
            _cachedTutorials = await _tutorialService.GetTutorialsAsync(cts.Token);
            Messenger.Send(new PageStateChanged());
        }
        catch
        {
            _cachedTutorials = null;
        }
    }

    public override object GetViewData()
    {
        return new ViewData(
            HasCreatedCatlets: _settings.HasCreatedCatlets,
            Tutorials: _cachedTutorials,
            ConnectionConfigured: _configurationReader.Clients.Any(),
            SetupCompleted: _settings.SetupCompleted);
    }

    public override void HandleCommand(string command, string data)
    {
        // Account commands are tried first; when the handler reports it took the command, no other
        // case runs.
        if (AccountCommandHandler.TryHandle(
                command, data,
                _accountService,
                _settings,
                Messenger,
                OnError,
                CancellationToken))
            return;

        switch (command)
        {
            case "install-hyperv":
                Messenger.Send(new GotoPathMessage(["apps", "install-hyperv"]));
                break;
            case "complete_setup":
                CompleteSetup();
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private void CompleteSetup()
    {
        // Saves only on the first completion, but still refreshes the page every time.
        if (!_settings.SetupCompleted)
        {
            _settings.SetupCompleted = true;
            _settings.Save();
        }
        Messenger.Send(new PageStateChanged());
    }

    private record ViewData(
        [property:JsonPropertyName("has_created_catlets")]
        bool HasCreatedCatlets,
        [property:JsonPropertyName("tutorials")]
        List<Tutorial>? Tutorials,
        [property:JsonPropertyName("connection_configured")]
        bool ConnectionConfigured,
        [property:JsonPropertyName("setup_completed")]
        bool SetupCompleted);
}
