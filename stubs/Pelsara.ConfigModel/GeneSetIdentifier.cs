// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.RegularExpressions;
using LanguageExt;
using LanguageExt.Common;
using static LanguageExt.Prelude;

namespace Pelsara.ConfigModel;

/// <summary>org/geneset[/tag]; the tag defaults to "latest".</summary>
public sealed record GeneSetIdentifier(string Organization, string GeneSet, string Tag)
{
    private static readonly Regex Part = new("^[a-z0-9]([a-z0-9.-]{0,48}[a-z0-9])?$");

    public string Value => $"{Organization}/{GeneSet}/{Tag}";

    public override string ToString() => Value;

    public static Validation<Error, GeneSetIdentifier> NewValidation(string? value)
    {
        var parts = (value ?? "").Trim().ToLowerInvariant().Split('/');
        if (parts.Length is < 2 or > 3)
            return Fail<Error, GeneSetIdentifier>(Error.New($"'{value}' is not a gene set identifier (org/geneset[/tag])."));
        var bad = parts.Where(p => !Part.IsMatch(p)).ToArray();
        return bad.Length > 0
            ? Fail<Error, GeneSetIdentifier>(Error.New($"'{value}' has invalid parts: {string.Join(", ", bad.Select(b => $"'{b}'"))}."))
            : Success<Error, GeneSetIdentifier>(new(parts[0], parts[1], parts.Length == 3 ? parts[2] : "latest"));
    }
}
