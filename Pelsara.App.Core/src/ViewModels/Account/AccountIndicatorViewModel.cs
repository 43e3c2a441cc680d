/*
 * Mirrors the account service's sign-in status and account details into observable properties,
 * re-reading them on activation and on each AccountChanged message. Derived flags let the view
 * choose between initials, a generic signed-in state, a signed-out state and a signing-in state.
 * Commands sign in or out through the service, navigate to settings, or open the account portal.
 * Each failure is logged rather than rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services.Account;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Account;

public partial class AccountIndicatorViewModel : ViewModelBase, IRecipient<AccountChanged>
{
    private readonly ILogger _log;
    private readonly IAccountService _accountService;

    /// <summary>
    /// Every derived property that reads this field must be listed here, or the view keeps showing
    /// its stale value after a change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    [NotifyPropertyChangedFor(nameof(ShowInitials))]
    [NotifyPropertyChangedFor(nameof(ShowGenericSignedIn))]
    private bool _isSignedIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    private bool _isSigningIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDisplayName))]
    [NotifyPropertyChangedFor(nameof(ShowInitials))]
    [NotifyPropertyChangedFor(nameof(ShowGenericSignedIn))]
    [NotifyPropertyChangedFor(nameof(PrimaryText))]
    [NotifyPropertyChangedFor(nameof(ShowEmail))]
    private string? _displayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmail))]
    [NotifyPropertyChangedFor(nameof(PrimaryText))]
    [NotifyPropertyChangedFor(nameof(ShowEmail))]
    private string? _email;

    [ObservableProperty] private string _initials = "";

    public AccountIndicatorViewModel(IMessenger messenger, ILogger log, IAccountService accountService)
        : base(messenger)
    {
        _log = log;
        _accountService = accountService;
    }

    /// <summary>
    /// False while signing in, so the view does not show the signed-out state during a sign-in.
    /// </summary>
    public bool IsSignedOut => !IsSignedIn && !IsSigningIn;

    public bool HasDisplayName => !string.IsNullOrWhiteSpace(DisplayName);

    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    /// <summary>
    /// Falls back in order: a display name of "Ana Ruiz" shows that name, an email alone shows the
    /// email, and neither shows "Signed in".
    /// </summary>
    public string PrimaryText => HasDisplayName ? DisplayName! : HasEmail ? Email! : "Signed in";

    /// <summary>
    /// Hides the email when it repeats the display name, ignoring case, for example "ana@x" against
    /// "ANA@X".
    /// </summary>
    public bool ShowEmail => HasEmail && HasDisplayName &&
                             !string.Equals(Email, DisplayName, StringComparison.OrdinalIgnoreCase);

    public bool ShowInitials => IsSignedIn && HasDisplayName;

    public bool ShowGenericSignedIn => IsSignedIn && !HasDisplayName;

    public string AccountPortalUrl => "https://account-portal.example";

    protected override void OnActivated()
    {
        base.OnActivated();
        Refresh();
    }

    public void Receive(AccountChanged message) => Refresh();

    /// <summary>
    /// Reads everything from the service on each call, so a repeated or out-of-order AccountChanged
    /// message still leaves consistent state.
    /// </summary>
    private void Refresh()
    {
        IsSignedIn = _accountService.Status == AccountStatus.SignedIn;
        IsSigningIn = _accountService.Status == AccountStatus.SigningIn;
        DisplayName = _accountService.Account?.DisplayName;
        Email = _accountService.Account?.Email;
        // Uses the DisplayName just assigned, so initials always match the shown name.
        Initials = BuildInitials(DisplayName);
    }

    [RelayCommand]
    private async Task SignIn()
    {
        try
        {
            // Exceptions are logged and swallowed, so the command never faults.
            await _accountService.SignInAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sign-in failed");
        }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        try
        {
            await _accountService.SignOutAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sign-out failed");
        }
    }

    [RelayCommand]
    private void GoToSettings() => Messenger.Send(new GotoPathMessage(["settings"]));

    [RelayCommand]
    private void OpenMyAccount()
    {
        try
        {
            // UseShellExecute opens the URL with the system's default handler instead of treating
            // it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(AccountPortalUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not open the account portal");
        }
    }

    private static string BuildInitials(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return "";

        // Splits on spaces and tabs only; "ana maria ruiz" gives "AR" and "  ana " gives "A". The
        // whitespace check above ensures at least one part exists.
        var parts = displayName.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            return parts[0][..1].ToUpperInvariant();

        var first = parts[0][..1];
        var last = parts[^1][..1];
        return (first + last).ToUpperInvariant();
    }
}
