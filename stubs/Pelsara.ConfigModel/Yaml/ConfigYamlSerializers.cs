// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Networks;

namespace Pelsara.ConfigModel.Yaml;

public static class CatletConfigYamlSerializer
{
    public static string Serialize(CatletConfig config) => YamlJsonBridge.Serialize(config.SerializeToElement());

    public static CatletConfig? Deserialize(string yaml) => YamlJsonBridge.Deserialize<CatletConfig>(yaml);
}

public static class ProjectNetworksConfigYamlSerializer
{
    public static string Serialize(ProjectNetworksConfig config) =>
        YamlJsonBridge.Serialize(ProjectNetworksConfigJsonSerializer.SerializeToElement(config));

    public static ProjectNetworksConfig Deserialize(string yaml) =>
        YamlJsonBridge.Deserialize<ProjectNetworksConfig>(yaml) ?? new ProjectNetworksConfig();
}
