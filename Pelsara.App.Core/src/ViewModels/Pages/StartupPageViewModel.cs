using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Initial page shown without a header while startup is still running.
/// The browser posts <c>startup_ready</c> once it is ready, which sets <see cref="BrowserReady"/>.
/// </summary>
public class StartupPageViewModel : PageViewModel
{
    /// <summary>
    /// The header stays hidden on this page until startup finishes.
    /// </summary>
    public StartupPageViewModel(IMessenger messenger, ILogger log)
        : base(messenger, log)
    {
        ShowHeader = false;
    }

    public override string PageName => "startup";
    /// <summary>
    /// Set only once the page sends startup_ready and never reset here; other code reads it to know
    /// the page can receive commands.
    /// </summary>
    public bool BrowserReady { get; set; }

    public override void HandleCommand(string command, string? data)
    {
        if (command == "startup_ready")
        {
            // Handled here and not passed on to the base class.
            BrowserReady = true;
            return;
        }
        base.HandleCommand(command, data);
    }
}
