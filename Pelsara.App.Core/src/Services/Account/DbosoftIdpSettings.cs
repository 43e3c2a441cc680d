using System;

namespace Pelsara.App.Services.Account;

/// <summary>
/// Constants for the B2C identity provider and the account portal.
/// </summary>
internal static class DbosoftIdpSettings
{
    /// <summary>The B2C authority the app signs in against.</summary>
    public const string AuthorityUri =
        "https://login.identity.example/tfp/<tenant-id>/B2C_1A_SIGNUP_SIGNIN/v2.0";

    /// <summary>The client id of the app at the identity provider.</summary>
    public const string ClientId = "<client-id>";

    /// <summary>Per-user MSAL token-cache name.</summary>
    public const string TokenCacheName = "pelsara-app.cache";

    /// <summary>The "manage your account" portal.</summary>
    public const string AccountPortalUrl = "https://account.identity.example";

    /// <summary>The GenePool API endpoint.</summary>
    public static readonly Uri ApiEndpoint = new("https://genepool-api.example/");
}
