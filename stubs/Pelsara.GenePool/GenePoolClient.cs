// Replaces the Pelsara.GenePool package (a stand-in written for this repo).
// The gene pool is a remote service: the user client computes the search keys locally from the account.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Azure.Core;
using Pelsara.GenePool.Model.Responses;

namespace Pelsara.GenePool.Client;

public class GenePoolClientOptions(GenePoolClientOptions.ServiceVersion version, string endpoint, bool enableDebug) : ClientOptions
{
    public enum ServiceVersion { V1 = 1 }

    public ServiceVersion Version { get; } = version;
    public string Endpoint { get; } = endpoint;
    public bool EnableDebug { get; } = enableDebug;
    public string[] Scopes { get; init; } = [];
}

public class GenePoolClient
{
    private readonly TokenCredential? _credential;
    private readonly GenePoolClientOptions? _options;

    public GenePoolClient() { }

    public GenePoolClient(Uri endpoint, TokenCredential credential, GenePoolClientOptions options, HttpClient? httpClient)
    {
        _credential = credential;
        _options = options;
    }

    public UserClient GetUserClient() => new(_credential, _options);
}

public class UserClient
{
    private readonly TokenCredential? _credential;
    private readonly GenePoolClientOptions? _options;

    internal UserClient(TokenCredential? credential, GenePoolClientOptions? options)
    {
        _credential = credential;
        _options = options;
    }

    public async Task<GetSearchKeysResponse> GetSearchKeysAsync(CancellationToken cancellationToken = default)
    {
        var subject = "anonymous";
        if (_credential is not null)
        {
            var token = await _credential.GetTokenAsync(new TokenRequestContext(_options?.Scopes ?? []), cancellationToken);
            var payload = token.Token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            subject = (string?)JsonNode.Parse(Convert.FromBase64String(payload))?["sub"] ?? subject;
        }
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"search:{subject}")))[..32];
        return new GetSearchKeysResponse(key);
    }
}
