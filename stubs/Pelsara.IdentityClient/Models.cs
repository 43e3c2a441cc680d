// Replaces the Pelsara.IdentityClient package (a stand-in written for this repo).
namespace Pelsara.IdentityClient.Models;

public class Client
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IList<string>? AllowedScopes { get; init; }
    public IList<string>? Roles { get; init; }
}

public class ClientWithSecret : Client
{
    /// <summary>PKCS#1 PEM of the client's new private key.</summary>
    public string Key { get; init; } = "";
}

public class NewClientRequestBody(string name, List<string> allowedScopes)
{
    public string Name { get; } = name;
    public List<string> AllowedScopes { get; } = allowedScopes;
    public List<string>? Roles { get; set; }
}

public class UpdateClientRequestBody(string name, List<string> allowedScopes)
{
    public string Name { get; } = name;
    public List<string> AllowedScopes { get; } = allowedScopes;
}

public class NewClientKeyRequestBody;
