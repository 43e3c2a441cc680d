using Azure.Core;

namespace Pelsara.App.Services.Account;

/// <summary>
/// The user's sign-in state, backed by the B2C identity provider. Exposes a
/// <see cref="TokenCredential"/> the app can hand to the GenePool clients.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Starts as SignedOut until a sign-in method sets it.
    /// </summary>
    AccountStatus Status { get; }

    /// <summary>The signed-in account, or <c>null</c> when signed out.</summary>
    AccountInfo? Account { get; }

    /// <summary>
    /// The credential of the current session, or <c>null</c> when signed out.
    /// </summary>
    TokenCredential? GetCredential();

    /// <summary>Tries to re-establish the session from the persisted authentication record, without UI.</summary>
    Task TrySilentSignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs in interactively (opens the embedded browser).</summary>
    Task SignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Cancels an in-progress interactive sign-in, if any. The awaiting <see cref="SignInAsync"/> resolves back to <see cref="AccountStatus.SignedOut"/>.</summary>
    void CancelSignIn();

    /// <summary>Signs out, removing the persisted session and clearing the credential.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Member order matters: SignedIn is the default value of this enum.
/// </summary>
public enum AccountStatus
{
    /// <summary>
    /// Session is active, valid token.
    /// </summary>
    SignedIn,

    /// <summary>
    /// Sign-In in progress
    /// </summary>
    SigningIn,

    /// <summary>
    /// Session inactive, no valid token.
    /// </summary>
    SignedOut
}

/// <summary>The resolved profile of the signed-in account (display/identity only, not API authorization).</summary>
public record AccountInfo(string? UserId, string? DisplayName, string? Email = null);
