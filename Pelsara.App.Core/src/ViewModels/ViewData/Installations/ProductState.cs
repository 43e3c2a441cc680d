/*
 * Product name with installed and available versions, serialized under snake_case JSON names; Name
 * must be set on creation.
 */
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.ViewData.Installations;

public class ProductState
{
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    [JsonPropertyName("installed_version")]
    public string? InstalledVersion { get; set; }

    [JsonPropertyName("available_version")]
    public string? AvailableVersion { get; set; }
}
