// Replaces the Pelsara.IdentityModel package (a stand-in written for this repo).
using System.Security;

namespace Pelsara.IdentityModel.Clients;

public class ClientCredentials(string id, SecureString key, Uri identityProvider, string configuration)
{
    public string Id { get; } = id;
    public SecureString Key { get; } = key;
    public Uri IdentityProvider { get; } = identityProvider;
    public string Configuration { get; } = configuration;
}

public class AccessTokenException : Exception
{
    public AccessTokenException(string message) : base(message) { }
    public AccessTokenException(string message, Exception? inner) : base(message, inner) { }
}
