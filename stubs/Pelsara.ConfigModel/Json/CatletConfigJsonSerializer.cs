// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelsara.ConfigModel.Catlets;

namespace Pelsara.ConfigModel.Json;

internal static class ConfigJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower), new LenientString() },
    };

    // YAML scalars are untyped: "value: true" or "name: 42" still read into string members.
    private sealed class LenientString : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => System.Text.Encoding.UTF8.GetString(reader.ValueSpan),
                JsonTokenType.True => "true",
                JsonTokenType.False => "false",
                _ => throw new JsonException($"Expected a text value, found {reader.TokenType}."),
            };

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }
}

public static class CatletConfigJsonSerializer
{
    public static string Serialize(CatletConfig config) => JsonSerializer.Serialize(config, ConfigJson.Options);

    public static JsonElement SerializeToElement(this CatletConfig config) =>
        JsonSerializer.SerializeToElement(config, ConfigJson.Options);

    public static CatletConfig Deserialize(JsonElement json) =>
        json.Deserialize<CatletConfig>(ConfigJson.Options) ?? throw new JsonException("The catlet config is empty.");

    public static CatletConfig Deserialize(string json) =>
        JsonSerializer.Deserialize<CatletConfig>(json, ConfigJson.Options) ?? throw new JsonException("The catlet config is empty.");
}
