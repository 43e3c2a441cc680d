/*
 * Message entry of an installation: type, text, key and optional progress, mapped to lowercase
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.ViewData.Installations;

public class InstallationMessage
{
    [JsonPropertyName("type")]
    public InstallationMessageType Type { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }
    
    [JsonPropertyName("progress")]
    public double? Progress { get; set; }
}
