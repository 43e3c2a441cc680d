// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.Json;
using Pelsara.ConfigModel.Networks;

namespace Pelsara.ConfigModel.Json;

public static class ProjectNetworksConfigJsonSerializer
{
    public static JsonElement SerializeToElement(ProjectNetworksConfig config) =>
        JsonSerializer.SerializeToElement(config, ConfigJson.Options);

    public static ProjectNetworksConfig Deserialize(JsonElement json) =>
        json.Deserialize<ProjectNetworksConfig>(ConfigJson.Options) ?? new ProjectNetworksConfig();
}
