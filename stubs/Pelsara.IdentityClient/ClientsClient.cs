// Replaces the Pelsara.IdentityClient package (a stand-in written for this repo).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Azure;
using Azure.Core;
using Pelsara.IdentityClient.Models;
using Pelsara.IdentityModel.Clients;
using Pelsara.IdentityModel.Clients.Internal;

namespace Pelsara.IdentityClient;

public class PelsaraIdentityClientOptions(ClientCredentials credentials,
    PelsaraIdentityClientOptions.ServiceVersion version = PelsaraIdentityClientOptions.ServiceVersion.V2025_1)
    : ClientOptions
{
    public enum ServiceVersion { V2025_1 = 1 }

    public ClientCredentials Credentials { get; } = credentials;
    public ServiceVersion Version { get; } = version;
}

public class IdentityClientsFactory(PelsaraIdentityClientOptions options, Uri endpoint)
{
    public ClientsClient CreateClientsClient() => new(options.Credentials, endpoint);
}

/// <summary>Clients of the identity server, kept in memory: one store per endpoint for the process.</summary>
public class ClientsClient
{
    private sealed record Entry(Client Client, byte[] PublicKey);

    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> Stores = new();

    private readonly ClientCredentials _credentials;
    private readonly ConcurrentDictionary<string, Entry> _store;

    internal ClientsClient(ClientCredentials credentials, Uri endpoint)
    {
        _credentials = credentials;
        _store = Stores.GetOrAdd(endpoint.ToString().TrimEnd('/').ToLowerInvariant(), _ => new());
    }

    public Task<Response<ClientWithSecret>> CreateAsync(NewClientRequestBody body, CancellationToken cancellationToken = default)
    {
        Authorize();
        if (string.IsNullOrWhiteSpace(body.Name))
            throw Failed(400, "The client name is required.");
        var client = new Client
        {
            Id = Guid.NewGuid().ToString("N"), Name = body.Name,
            AllowedScopes = body.AllowedScopes.ToList(), Roles = body.Roles?.ToList() ?? [],
        };
        return Task.FromResult(Ok(WithNewKey(client)));
    }

    public AsyncPageable<Client> ListAsync(CancellationToken cancellationToken = default)
    {
        Authorize();
        var clients = _store.Values.Select(e => e.Client).OrderBy(c => c.Name).ToList();
        return AsyncPageable<Client>.FromPages([Page<Client>.FromValues(clients, null, new StubResponse(200))]);
    }

    public Task<Response<Client>> UpdateAsync(string id, UpdateClientRequestBody body, CancellationToken cancellationToken = default)
    {
        Authorize();
        var entry = Find(id);
        var client = new Client { Id = id, Name = body.Name, AllowedScopes = body.AllowedScopes.ToList(), Roles = entry.Client.Roles };
        _store[id] = entry with { Client = client };
        return Task.FromResult(Ok(client));
    }

    public Task<Response> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        Authorize();
        Find(id);
        _store.TryRemove(id, out _);
        return Task.FromResult<Response>(new StubResponse(204));
    }

    public Task<Response<ClientWithSecret>> NewKeyAsync(string id, NewClientKeyRequestBody body, CancellationToken cancellationToken = default)
    {
        Authorize();
        return Task.FromResult(Ok(WithNewKey(Find(id).Client)));
    }

    private ClientWithSecret WithNewKey(Client client)
    {
        using var rsa = RSA.Create(2048);
        _store[client.Id] = new Entry(client, rsa.ExportSubjectPublicKeyInfo());
        return new ClientWithSecret
        {
            Id = client.Id, Name = client.Name, AllowedScopes = client.AllowedScopes, Roles = client.Roles,
            Key = rsa.ExportRSAPrivateKeyPem(),
        };
    }

    /// <summary>The caller's key must be readable and, for a client this store knows, match its key.</summary>
    private void Authorize()
    {
        byte[] publicKey;
        try
        {
            using var rsa = PrivateKey.ReadString(PrivateKey.ToPem(_credentials.Key));
            publicKey = rsa.ExportSubjectPublicKeyInfo();
        }
        catch (Exception ex)
        {
            throw new AccessTokenException($"Could not sign in client '{_credentials.Id}': its key is unreadable.", ex);
        }
        if (_store.TryGetValue(_credentials.Id, out var caller) && !caller.PublicKey.AsSpan().SequenceEqual(publicKey))
            throw new AccessTokenException($"Could not sign in client '{_credentials.Id}': the key is not valid.");
    }

    private Entry Find(string id) =>
        _store.TryGetValue(id, out var entry) ? entry : throw Failed(404, $"The client '{id}' does not exist.");

    private static Response<T> Ok<T>(T value) => Response.FromValue(value, new StubResponse(200));

    private static RequestFailedException Failed(int status, string message) =>
        new(new StubResponse(status, $$"""{"status":{{status}},"detail":"{{message}}"}"""));
}
