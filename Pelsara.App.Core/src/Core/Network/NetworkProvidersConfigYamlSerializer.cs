using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Pelsara.App.Core.Network;

/// <summary>
/// Reads and writes the network providers configuration as snake_case YAML; enum values too
/// (NatOverlay is nat_overlay). Unknown keys are errors, so typos are reported.
/// </summary>
public static class NetworkProvidersConfigYamlSerializer
{
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .WithEnumNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .WithEnumNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    /// <summary>
    /// Empty YAML gives an empty configuration.
    /// </summary>
    public static NetworkProvidersConfiguration Deserialize(string yaml)
        => Deserializer.Deserialize<NetworkProvidersConfiguration?>(yaml) ?? new NetworkProvidersConfiguration();

    public static string Serialize(NetworkProvidersConfiguration config)
        => Serializer.Serialize(config);
}
