// Replaces the Pelsara.ClientRuntime.Configuration package (a stand-in written for this repo).
using System.Text.Json;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.ClientRuntime.Configuration.Model;

/// <summary>A client as saved in a configuration file; Key is the PKCS#1 PEM of its private key.</summary>
internal sealed record StoredClient(string Id, string? Name, string? Key = null, string? IdentityProvider = null);

/// <summary>One configuration: the file {root}/{configuration}/connections.json.</summary>
internal sealed class StoreFile
{
    public string? DefaultClientId { get; set; }
    public List<StoredClient> Clients { get; set; } = [];
    public Dictionary<string, string> Endpoints { get; set; } = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Folder(IEnvironment environment, string configuration) =>
        Path.Combine(environment.ConfigurationRoot, configuration);

    private static string FilePath(IEnvironment environment, string configuration) =>
        Path.Combine(Folder(environment, configuration), "connections.json");

    public static StoreFile Load(IEnvironment environment, string configuration)
    {
        var path = FilePath(environment, configuration);
        // A missing file or a JSON null gives an empty store; malformed JSON throws.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), Json) ?? new StoreFile()
            : new StoreFile();
    }

    public void Save(IEnvironment environment, string configuration)
    {
        Directory.CreateDirectory(Folder(environment, configuration));
        var path = FilePath(environment, configuration);
        // The JSON goes to a .tmp file that is then moved over connections.json, so a failed write
        // leaves the previous file as it was.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, path, true);
    }

    /// <summary>The system client of a configuration: {root}/{configuration}/system-client.json.</summary>
    public static StoredClient? LoadSystemClient(IEnvironment environment, string configuration)
    {
        var path = Path.Combine(Folder(environment, configuration), "system-client.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<StoredClient>(File.ReadAllText(path), Json) : null;
    }
}
