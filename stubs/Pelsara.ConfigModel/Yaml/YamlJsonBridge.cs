// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelsara.ConfigModel.Json;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace Pelsara.ConfigModel.Yaml;

/// <summary>YAML goes through the same JSON model (and snake_case keys) as the JSON serializers.</summary>
internal static class YamlJsonBridge
{
    private static readonly Regex Number = new(@"^-?(0|[1-9]\d*)(\.\d+)?([eE][+-]?\d+)?$");
    private static readonly Regex Bool = new("^(true|True|TRUE|false|False|FALSE)$");
    private static readonly Regex Null = new("^(~|null|Null|NULL)?$");

    public static T? Deserialize<T>(string? yaml) where T : class
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml ?? ""));
        if (stream.Documents.Count == 0) return null;
        if (stream.Documents.Count > 1) throw new YamlException("Only one YAML document is supported.");
        var root = stream.Documents[0].RootNode;
        if (root is YamlScalarNode { Style: ScalarStyle.Plain } s && Null.IsMatch(s.Value ?? "")) return null;
        if (root is not YamlMappingNode) throw new YamlException(root.Start, root.End, "The configuration must be a mapping.");

        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer)) Write(writer, root);
        return JsonSerializer.Deserialize<T>(buffer.ToArray(), ConfigJson.Options);
    }

    private static void Write(Utf8JsonWriter w, YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode map:
                w.WriteStartObject();
                foreach (var (key, value) in map.Children)
                {
                    w.WritePropertyName(key is YamlScalarNode k ? k.Value ?? "" : throw new YamlException(key.Start, key.End, "Keys must be text."));
                    Write(w, value);
                }
                w.WriteEndObject();
                break;
            case YamlSequenceNode seq:
                w.WriteStartArray();
                foreach (var item in seq.Children) Write(w, item);
                w.WriteEndArray();
                break;
            case YamlScalarNode { Style: ScalarStyle.Plain, Value: var v }:
                if (Null.IsMatch(v ?? "")) w.WriteNullValue();
                else if (Bool.IsMatch(v!)) w.WriteBooleanValue(v!.Equals("true", StringComparison.OrdinalIgnoreCase));
                else if (Number.IsMatch(v!)) w.WriteRawValue(v!);
                else w.WriteStringValue(v);
                break;
            case YamlScalarNode scalar:
                w.WriteStringValue(scalar.Value);
                break;
        }
    }

    public static string Serialize(JsonElement element)
    {
        var text = new StringWriter();
        var emitter = new Emitter(text);
        emitter.Emit(new StreamStart());
        emitter.Emit(new DocumentStart());
        Emit(emitter, element);
        emitter.Emit(new DocumentEnd(true));
        emitter.Emit(new StreamEnd());
        return text.ToString();
    }

    private static void Emit(IEmitter e, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                e.Emit(new MappingStart(null, null, true, MappingStyle.Block));
                foreach (var p in element.EnumerateObject().Where(p => p.Value.ValueKind != JsonValueKind.Null))
                {
                    e.Emit(new Scalar(p.Name));
                    Emit(e, p.Value);
                }
                e.Emit(new MappingEnd());
                break;
            case JsonValueKind.Array:
                e.Emit(new SequenceStart(null, null, true, SequenceStyle.Block));
                foreach (var item in element.EnumerateArray()) Emit(e, item);
                e.Emit(new SequenceEnd());
                break;
            case JsonValueKind.String:
                var s = element.GetString()!;
                var style = s.Contains('\n') ? ScalarStyle.Literal
                    : Null.IsMatch(s) || Bool.IsMatch(s) || Number.IsMatch(s) ? ScalarStyle.DoubleQuoted
                    : ScalarStyle.Any;
                e.Emit(new Scalar(null, null, s, style, true, true));
                break;
            default:
                e.Emit(new Scalar(null, null, element.GetRawText(), ScalarStyle.Plain, true, false));
                break;
        }
    }
}
