/*
 * Maps host command strings onto account actions and an analytics setting, and reports whether it
 * recognized the command. Sign-in and sign-out start as background tasks. Their failures go to the
 * caller's onError callback, and cancellation counts as a normal outcome. The analytics opt-out is
 * saved through ISettings and announced with an AccountChanged message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;

namespace Pelsara.App.ViewModels.Account;

internal static class AccountCommandHandler
{
    /// <summary>
    /// Resolves a host command related to account handling. Returns true if the command
    /// was recognized and handled here.
    /// </summary>
    public static bool TryHandle(
        string command,
        string data,
        IAccountService accountService,
        ISettings settings,
        IMessenger messenger,
        Action<Exception> onError,
        CancellationToken cancellationToken)
    {
        // Matching is exact and case-sensitive. Any other string returns false, so the caller can
        // try other handlers.
        switch (command)
        {
            case "account_sign_in":
                // The task is discarded, so true comes back as soon as sign-in starts, not when it
                // finishes. SignInAsync catches every exception itself and routes it to onError.
                _ = SignInAsync(accountService, onError, cancellationToken);
                return true;

            case "account_sign_in_cancel":
                accountService.CancelSignIn();
                return true;

            case "account_sign_out":
                _ = SignOutAsync(accountService, onError, cancellationToken);
                return true;

            case "set_analytics_opt_out":
                // Returns true even when data is not a valid boolean and nothing changes.
                SetAnalyticsOptOut(data, settings, messenger);
                return true;

            default:
                return false;
        }
    }

    private static async Task SignInAsync(IAccountService accountService, Action<Exception> onError, CancellationToken cancellationToken)
    {
        try
        {
            await accountService.SignInAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // sign-in was cancelled
        }
        catch (Exception e)
        {
            onError(e);
        }
    }

    private static async Task SignOutAsync(IAccountService accountService, Action<Exception> onError, CancellationToken cancellationToken)
    {
        try
        {
            await accountService.SignOutAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // sign-out was cancelled
        }
        catch (Exception e)
        {
            onError(e);
        }
    }

    private static void SetAnalyticsOptOut(string data, ISettings settings, IMessenger messenger)
    {
        // bool.TryParse accepts "true" or "false" in any case with surrounding whitespace.
        // Anything else, including null, leaves the setting untouched.
        if (!bool.TryParse(data, out var isOptedOut))
            return;

        // An unchanged value skips both the save and the AccountChanged message.
        if (settings.AnalyticsOptOut == isOptedOut)
            return;

        settings.AnalyticsOptOut = isOptedOut;
        settings.Save();

        messenger.Send(new AccountChanged());
    }
}
