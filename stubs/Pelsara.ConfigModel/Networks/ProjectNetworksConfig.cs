// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsara.ConfigModel.Networks;

/// <summary>The project's network settings; everything besides the project is kept as written.</summary>
public class ProjectNetworksConfig
{
    public string? Project { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
