/*
 * Keeps the user's identity-provider session in a persisted authentication record and an in-memory
 * credential, and broadcasts an AccountChanged message each time the status changes. Silent
 * sign-in loads the record and probes for a token without UI, while interactive sign-in opens the
 * embedded browser, saves the new record and then reads profile claims from the access token.
 * Sign-out deletes the record and the token cache files. A single-slot semaphore serialises these
 * three operations so that the status, the account and the credential change together. Only
 * CancelSignIn runs outside the semaphore, so it can interrupt a sign-in that is waiting on the
 * browser.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

using Azure.Core;
using CommunityToolkit.Mvvm.Messaging;

using Pelsara.App.Messages;
using Pelsara.GenePool.Client;
using Pelsara.GenePool.Client.Credentials;
using Microsoft.Extensions.Logging;

using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;

using Microsoft.IdentityModel.JsonWebTokens;

using Microsoft.Win32;

using IMessenger = CommunityToolkit.Mvvm.Messaging.IMessenger;

namespace Pelsara.App.Services.Account;

public sealed class AccountService : IAccountService
{
    /// <summary>
    /// Every token request asks for one scope: the app's own client id.
    /// </summary>
    private static readonly string[] LoginScopes = [DbosoftIdpSettings.ClientId];

    private readonly ILogger _log;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Allows one holder at a time. It is released in each finally block, including on failure, so
    /// a thrown sign-in cannot leave later calls blocked.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private B2CInteractiveBrowserCredential? _credential;
    /// <summary>
    /// Volatile because CancelSignIn reads it from a thread that does not hold _gate. It is
    /// non-null only while SignInAsync is in its try block.
    /// </summary>
    private volatile CancellationTokenSource? _signInCts;

    public AccountService(ILogger log, IMessenger messenger)
    {
        _log = log;
        _messenger = messenger;
    }

    public AccountStatus Status { get; private set; } = AccountStatus.SignedOut;
    public AccountInfo? Account { get; private set; }

    public TokenCredential? GetCredential() => _credential;

    private static string AccountDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "pelsara", "app", "account");

    private static string RecordPath => Path.Combine(AccountDir, "auth.cache");

    public async Task TrySilentSignInAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var record = LoadRecord();
            if (record is null)
            {
                SetSignedOut();
                return;
            }

            try
            {
                // This probe can only succeed silently. A false result means the record exists but
                // no token can be obtained without the user, so the status becomes signed out.
                var (account, authenticated) = await TryResolveAccountAsync(record, cancellationToken)
                    .ConfigureAwait(false);
                if (!authenticated)
                {
                    SetSignedOut();
                    return;
                }

                // The session has been proven valid. Unlike the probe credential, this one is
                // built with automatic authentication enabled.
                _credential = CreateCredential(record, disableAutomaticAuthentication: false);
                SetSignedIn(account);
            }
            catch (Exception ex)
            {
                // Transient failure (network/token-refresh) while we still hold a session — don't drop
                // it; keep the persisted credential (which can still refresh) and show a
                // placeholder. The next successful activation resolves the real account.
                _log.LogDebug(ex, "Silent sign-in could not resolve the account profile; keeping the session");
                _credential = CreateCredential(record, disableAutomaticAuthentication: false);
                SetSignedIn(new AccountInfo(null, null, null));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Linked so that either the caller's token or CancelSignIn can stop the browser flow.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _signInCts = cts;
        try
        {
            SetStatus(AccountStatus.SigningIn);

            var credential = CreateCredential(record: null, disableAutomaticAuthentication: false);
            // AuthenticateAsync runs on a thread-pool thread, which is why GetMainWindowHandle may
            // have to marshal to the dispatcher to find the parent window.
            var record = await Task.Run(() => credential
                .AuthenticateAsync(new TokenRequestContext(LoginScopes), cts.Token),
                cts.Token).ConfigureAwait(false);

            if (record is null)
                throw new InvalidOperationException("Sign-in did not return an authentication record.");

            // If saving fails, SaveRecord only logs a warning, so the session still works for this
            // run but is lost on restart.
            SaveRecord(record);
            _credential = credential;

            // Profile lookup is best-effort: sign-in itself is already complete and persisted, so a
            // transient profile-endpoint failure must not surface as "sign-in failed".
            AccountInfo info;
            try
            {
                var (account, _) = await TryResolveAccountAsync(record, cancellationToken)
                    .ConfigureAwait(false);
                info = account ?? new AccountInfo(null, null, null);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Could not resolve the account profile after sign-in");
                info = new AccountInfo(null, null, null);
            }

            SetSignedIn(info);
        }
        catch (OperationCanceledException)
        {
            SetSignedOut();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sign-in failed");
            SetSignedOut();
            throw;
        }
        finally
        {
            // Cleared before the using declaration disposes cts, although a CancelSignIn that read
            // the field earlier can still call Cancel after disposal.
            _signInCts = null;
            _gate.Release();
        }
    }

    public void CancelSignIn()
    {
        // Catches the race in which this reads the source just before SignInAsync's finally clears
        // it and then disposes it.
        try { _signInCts?.Cancel(); }
        catch (ObjectDisposedException) { /* sign-in already completed */ }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clearing the credential first means GetCredential returns null even if a file
            // deletion below fails.
            _credential = null;
            DeleteRecord();
            DeleteTokenCache();
            SetSignedOut();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static B2CInteractiveBrowserCredential CreateCredential(
        AuthenticationRecord? record, bool disableAutomaticAuthentication)
    {
        // One factory serves three cases: a fresh sign-in (no record), a silent probe (automatic
        // authentication disabled) and a restored session.
        return new B2CInteractiveBrowserCredential(new B2CInteractiveBrowserCredentialOptions
        {
            ClientId = DbosoftIdpSettings.ClientId,
            AuthorityUri = DbosoftIdpSettings.AuthorityUri,
            TokenCachePersistenceOptions = new TokenCachePersistenceOptions
            {
                Name = DbosoftIdpSettings.TokenCacheName,
            },
            ConfigurePublicClientApplication = builder => builder.WithWindowsEmbeddedBrowserSupport(),
            BrowserCustomization = new BrowserCustomizationOptions
            {
                UseEmbeddedWebView = true,
                ParentActivityOrWindow = GetMainWindowHandle,
            },
            AuthenticationRecord = record,
            DisableAutomaticAuthentication = disableAutomaticAuthentication,
        });
    }

    private static IntPtr GetMainWindowHandle()
    {
        // Returns zero when there is no application or main window. EnsureHandle creates the
        // native handle if the window has not shown yet.
        nint Resolve() =>
            global::System.Windows.Application.Current?.MainWindow is { } window
                ? new global::System.Windows.Interop.WindowInteropHelper(window).EnsureHandle()
                : IntPtr.Zero;

        var app = global::System.Windows.Application.Current;
        if (app is null)
            return IntPtr.Zero;

        // Window objects belong to the UI thread, so calls from any other thread go through a
        // synchronous Dispatcher.Invoke.
        return app.Dispatcher.CheckAccess()
            ? Resolve()
            : app.Dispatcher.Invoke(Resolve);
    }

    /// <summary>
    /// Returns the resolved account and whether the session is authenticated. When the token can no
    /// longer be refreshed silently (<c>authenticated == false</c>) the persisted record must be
    /// dropped. Claims are read locally from the access token.
    /// </summary>
    private async Task<(AccountInfo? Account, bool Authenticated)> TryResolveAccountAsync(
        AuthenticationRecord record, CancellationToken cancellationToken)
    {
        // With automatic authentication disabled, a token that cannot be refreshed silently
        // surfaces as AuthenticationRequiredException rather than opening a browser.
        var credential = CreateCredential(record, disableAutomaticAuthentication: true);

        AccessToken token;
        try
        {
            token = await credential.GetTokenAsync(
                new TokenRequestContext(LoginScopes), cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationRequiredException)
        {
            return (null, false);
        }

        // Claims are read straight from the token string. Its signature is not checked here.
        var (userId, displayName, email) = ReadIdentityClaims(token.Token);

        return (new AccountInfo(userId, displayName, email), true);
    }

    private static (string? UserId, string? DisplayName, string? Email) ReadIdentityClaims(string jwt)
    {
        try
        {
            var token = new JsonWebToken(jwt);
            // A claim that is absent, empty or whitespace counts as null, so the fallbacks below
            // can chain with ??.
            static string? Claim(JsonWebToken t, string type) =>
                t.TryGetClaim(type, out var c) && !string.IsNullOrWhiteSpace(c.Value) ? c.Value : null;

            var userId = Claim(token, "sub");
            var displayName = Claim(token, "name");
            // Example: with no "name" claim, given_name "Ada" and family_name "Lee" give "Ada
            // Lee". If only given_name is present, the result is "Ada". If neither is present, the
            // display name is null.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                var composed = string.Join(' ',
                    new[] { Claim(token, "given_name"), Claim(token, "family_name") }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                displayName = string.IsNullOrWhiteSpace(composed) ? null : composed;
            }

            // The order of preference is "emails", then "email", then "preferred_username". The
            // first non-blank one wins.
            var email = Claim(token, "emails") ?? Claim(token, "email") ?? Claim(token, "preferred_username");
            return (userId, displayName, string.IsNullOrWhiteSpace(email) ? null : email);
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// A missing, unreadable or corrupt file all give null, which TrySilentSignInAsync treats as
    /// signed out.
    /// </summary>
    private static AuthenticationRecord? LoadRecord()
    {
        try
        {
            if (!File.Exists(RecordPath))
                return null;

            using var fs = File.OpenRead(RecordPath);
            return AuthenticationRecord.Deserialize(fs);
        }
        catch
        {
            return null;
        }
    }

    private void SaveRecord(AuthenticationRecord record)
    {
        try
        {
            Directory.CreateDirectory(AccountDir);

            // File.Create truncates any earlier record, so only the latest session is kept.
            using var fs = File.Create(RecordPath);
            record.Serialize(fs);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not persist the sign-in session; it will not survive a restart");
        }
    }

    private void DeleteRecord()
    {
        try
        {
            if (File.Exists(RecordPath))
                File.Delete(RecordPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not delete the persisted sign-in session");
        }
    }

    private void DeleteTokenCache()
    {
        // Clear the MSAL refresh-token cache so a later sign-in can't silently revive this session.
        try
        {
            // These paths are separate from AccountDir, and the casing of the folder name differs
            // from the one AccountDir uses.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pelsara", ".tokens");
            // The cache file and its lockfile are each deleted only if present. Any failure is
            // logged at debug level and sign-out still completes.
            foreach (var file in new[]
                     {
                         Path.Combine(dir, DbosoftIdpSettings.TokenCacheName),
                         Path.Combine(dir, $"{DbosoftIdpSettings.TokenCacheName}.lockfile"),
                     })
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not clear the MSAL token cache on sign-out");
        }
    }

    private void SetSignedIn(AccountInfo account)
    {
        // Account is set before the status so that handlers of AccountChanged see both values
        // already updated.
        Account = account;
        SetStatus(AccountStatus.SignedIn);
    }

    private void SetSignedOut()
    {
        Account = null;
        SetStatus(AccountStatus.SignedOut);
    }

    private void SetStatus(AccountStatus status)
    {
        Status = status;
        var dispatcher = global::System.Windows.Application.Current?.Dispatcher;
        // Handlers receive AccountChanged on the UI thread. Without an application, for example
        // outside WPF, the message is sent on the current thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => _messenger.Send(new AccountChanged()));
            return;
        }

        _messenger.Send(new AccountChanged());
    }
}
