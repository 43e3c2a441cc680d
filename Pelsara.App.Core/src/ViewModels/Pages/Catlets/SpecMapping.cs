/*
 * Converts compute-client specification versions into the app's variant, pinned-gene and
 * deploy-variable records, turning null collections into empty arrays and most null strings into
 * empty text.
 */
using Pelsara.App.Services;
using Pelsara.ComputeClient.Models;
using System.Linq;
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.Pages.Catlets;

/// <summary>
/// The JSON names fix snake_case keys, so renaming a property leaves the serialized form unchanged.
/// </summary>
public record SpecPinnedGene(
    [property: JsonPropertyName("gene_type")] string GeneType,
    [property: JsonPropertyName("gene_set")] string GeneSet,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("hash")] string Hash);

public record SpecVersionRef(
    string SpecificationId,
    string VersionId,
    bool IsLatest);

public record SpecVariantRef(
    string SpecificationName,
    string VersionId,
    SpecVariantInfo Variant);

public static class SpecMapping
{
    /// <summary>
    /// Variants keep their source order, and a null Variants list gives an empty array instead of
    /// throwing.
    /// </summary>
    public static SpecVariantInfo[] MapVariants(
        CatletSpecificationVersion version)
    {
        return (version.Variants ?? System.Array.Empty<CatletSpecificationVersionVariant>())
            .Select(v => new SpecVariantInfo(
                v.Architecture ?? "",
                (v.PinnedGenes ?? System.Array.Empty<CatletSpecificationVersionVariantGene>())
                    .Select(g => new SpecPinnedGene(
                        g.GeneType.ToString(),
                        g.GeneSet ?? "",
                        g.Name ?? "",
                        g.Architecture ?? "",
                        g.Hash ?? ""))
                    .ToArray(),
                (v.Variables ?? System.Array.Empty<CatletVariable>())
                    .Select(MapVariable)
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// A missing type falls back to String and the enum name is lower-cased, so VariableType.String
    /// becomes "string". Unset Secret and Required become false, while Value passes through
    /// unchanged.
    /// </summary>
    private static DeployVariable MapVariable(CatletVariable variable)
    {
        return new DeployVariable(
            variable.Name ?? "",
            (variable.Type ?? VariableType.String).ToString().ToLowerInvariant(),
            variable.Value,
            variable.Secret ?? false,
            variable.Required ?? false);
    }
}
