// Replaces the Pelsara.ClientRuntime.Configuration package (a stand-in written for this repo).
using System.Security;
using Pelsara.ClientRuntime.Configuration.Model;
using Pelsara.IdentityModel.Clients;
using Pelsara.IdentityModel.Clients.Internal;

namespace Pelsara.ClientRuntime.Configuration;

public record ClientData(string Id, string? Name);

public class EndpointLookup(IEnvironment environment)
{
    public Uri? GetEndpoint(string endpointName, string configurationName)
    {
        var store = StoreFile.Load(environment, configurationName);
        if (store.Endpoints.TryGetValue(endpointName, out var uri))
            return new Uri(uri);
        // The identity endpoint falls back to the identity provider the clients were saved with.
        return endpointName == "identity" && store.Clients.FirstOrDefault(c => c.IdentityProvider != null) is { } c
            ? new Uri(c.IdentityProvider!)
            : null;
    }
}

public class ConfigStoresReader(IEnvironment environment, string configuration)
{
    public IEnumerable<ClientData> GetClients() =>
        StoreFile.Load(environment, configuration).Clients.Select(c => new ClientData(c.Id, c.Name)).ToArray();

    public ClientData? GetClientById(string id) => GetClients().FirstOrDefault(c => c.Id == id);

    public ClientData? GetDefaultClient()
    {
        var store = StoreFile.Load(environment, configuration);
        // A default id that matches no stored client gives null.
        return store.DefaultClientId is { } id ? GetClientById(id) : null;
    }
}

public class ConfigStoresWriter(IEnvironment environment, string configuration)
{
    private void Change(Action<StoreFile> change)
    {
        var store = StoreFile.Load(environment, configuration);
        change(store);
        store.Save(environment, configuration);
    }

    public string? GetDefaultClientId() => StoreFile.Load(environment, configuration).DefaultClientId;

    public void SetDefaultClient(ClientData? client) => Change(s => s.DefaultClientId = client?.Id);

    public void AddClient(ClientData client) => Change(s =>
    {
        var index = s.Clients.FindIndex(c => c.Id == client.Id);
        if (index < 0) s.Clients.Add(new StoredClient(client.Id, client.Name));
        else s.Clients[index] = s.Clients[index] with { Name = client.Name };
    });

    public void RemoveClient(string id) => Change(s =>
    {
        s.Clients.RemoveAll(c => c.Id == id);
        if (s.DefaultClientId == id) s.DefaultClientId = null;
    });

    public void AddClientCredentials(ClientCredentials credentials) => Change(s =>
    {
        var pem = PrivateKey.ToPem(credentials.Key);
        var index = s.Clients.FindIndex(c => c.Id == credentials.Id);
        var stored = index < 0 ? new StoredClient(credentials.Id, null) : s.Clients[index];
        stored = stored with { Key = pem, IdentityProvider = credentials.IdentityProvider.ToString() };
        if (index < 0) s.Clients.Add(stored);
        else s.Clients[index] = stored;
        // TryAdd keeps an identity endpoint that is already stored, so only credentials saved when
        // no such endpoint exists set it.
        s.Endpoints.TryAdd("identity", credentials.IdentityProvider.ToString());
    });

    public void AddEndpoint(string name, Uri endpoint) => Change(s => s.Endpoints[name] = endpoint.ToString());
}

public class ClientCredentialsLookup(IEnvironment environment)
{
    public ClientCredentials? GetCredentialsByClientId(string clientId, string configuration)
    {
        var client = StoreFile.Load(environment, configuration).Clients.FirstOrDefault(c => c.Id == clientId);
        return client is null ? null : ToCredentials(client, configuration);
    }

    /// <summary>The system client may only be read by an administrator.</summary>
    public ClientCredentials? GetSystemClientCredentials(string configuration)
    {
        if (!environment.IsWindowsAdminUser)
            throw new UnauthorizedAccessException("The system client can only be read by an administrator.");
        var client = StoreFile.LoadSystemClient(environment, configuration);
        return client is null ? null : ToCredentials(client, configuration);
    }

    private ClientCredentials? ToCredentials(StoredClient client, string configuration)
    {
        // A client with no key, or with no identity provider of its own and none configured, gives
        // null instead of an error.
        if (client.Key is null) return null;
        var identityProvider = client.IdentityProvider is { } ip
            ? new Uri(ip)
            : new EndpointLookup(environment).GetEndpoint("identity", configuration);
        if (identityProvider is null) return null;
        using var rsa = PrivateKey.ReadString(client.Key);
        SecureString key = PrivateKey.ToSecureString(rsa);
        return new ClientCredentials(client.Id, key, identityProvider, configuration);
    }
}
