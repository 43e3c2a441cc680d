using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.Pages.Catlets;

/// <summary>
/// A variant of a specification version (one architecture with its pinned genes).
/// </summary>
public record SpecVariantInfo(
    [property: JsonPropertyName("architecture")]
    string Architecture,
    [property: JsonPropertyName("pinned_genes")]
    SpecPinnedGene[] PinnedGenes,
    [property: JsonPropertyName("variables")]
    Services.DeployVariable[] Variables);
