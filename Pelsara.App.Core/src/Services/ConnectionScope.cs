using Pelsara.IdentityModel.Clients;

namespace Pelsara.App.Services;

/// <summary>
/// Identifies a client by the configuration it belongs to and the client id.
/// </summary>
public static class ConnectionScope
{
    /// <summary>
    /// Builds the canonical scope key for a configuration + client id pair.
    /// </summary>
    public static string Key(string configuration, string clientId) => $"{configuration};{clientId}";

    /// <summary>
    /// Convenience overload for <see cref="ClientCredentials"/>, which already carries
    /// the configuration it was loaded for.
    /// </summary>
    public static string Key(this ClientCredentials credentials) => Key(credentials.Configuration, credentials.Id);

    /// <summary>
    /// Parses a scope key back into its parts. The client id is everything after the
    /// first separator so a client id containing ';' round-trips.
    /// </summary>
    public static bool TryParse(string key, out string configuration, out string clientId)
    {
        // Only the first ';' splits the key, so the configuration can never contain ';'.
        var separator = key.IndexOf(';');
        // Rejects a missing separator, an empty configuration (";x") and an empty client id
        // ("x;"). For example, "zero;ab" gives "zero" and "ab".
        if (separator <= 0 || separator >= key.Length - 1)
        {
            // The out values are set to empty strings on failure, as the language requires every
            // out parameter to be assigned.
            configuration = "";
            clientId = "";
            return false;
        }

        configuration = key[..separator];
        clientId = key[(separator + 1)..];
        return true;
    }
}
