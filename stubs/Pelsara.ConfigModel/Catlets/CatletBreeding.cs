// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using LanguageExt;
using LanguageExt.Common;
using Pelsara.ConfigModel.Variables;
using static LanguageExt.Prelude;

namespace Pelsara.ConfigModel.Catlets;

/// <summary>
/// Breeds a child from its parent: what the child leaves unset comes from the parent.
/// Name, location and the parent reference stay the child's own.
/// </summary>
public static class CatletBreeding
{
    public static Either<Error, CatletConfig> Breed(CatletConfig parent, CatletConfig child)
    {
        if (parent is null || child is null) return Left<Error, CatletConfig>(Error.New("Both configs are required for breeding."));
        var duplicate = Duplicates(child.Variables?.Select(v => v.Name), "variable")
            ?? Duplicates(child.Fodder?.Select(FodderKey), "fodder")
            ?? Duplicates(parent.Variables?.Select(v => v.Name), "parent variable")
            ?? Duplicates(parent.Fodder?.Select(FodderKey), "parent fodder");
        if (duplicate is not null) return Left<Error, CatletConfig>(duplicate);

        var p = parent.Clone();
        var result = child.Clone();
        result.Project ??= p.Project;
        result.Environment ??= p.Environment;
        result.Store ??= p.Store;
        result.Cpu = result.Cpu is null ? p.Cpu : new CatletCpuConfig { Count = result.Cpu.Count ?? p.Cpu?.Count };
        result.Memory = result.Memory is null ? p.Memory : new CatletMemoryConfig
        {
            Startup = result.Memory.Startup ?? p.Memory?.Startup,
            Minimum = result.Memory.Minimum ?? p.Memory?.Minimum,
            Maximum = result.Memory.Maximum ?? p.Memory?.Maximum,
        };
        result.Variables = Merge(p.Variables, result.Variables, v => v.Name, (pv, cv) => new VariableConfig
        {
            Name = cv.Name,
            Type = cv.Type ?? pv.Type,
            Value = cv.Value ?? pv.Value,
            Secret = cv.Secret ?? pv.Secret,
            Required = cv.Required ?? pv.Required,
        });
        result.Fodder = Merge(p.Fodder, result.Fodder, FodderKey, (_, cf) => cf)?.Where(f => f.Remove != true).ToArray();
        if (p.Extra is not null)
        {
            result.Extra ??= new();
            foreach (var (key, value) in p.Extra) result.Extra.TryAdd(key, value);
        }
        return Right<Error, CatletConfig>(result);
    }

    private static string? FodderKey(FodderConfig f) => f.Name is null ? null : $"{f.Source}|{f.Name}";

    private static Error? Duplicates(IEnumerable<string?>? keys, string what) =>
        keys?.Where(k => k is not null).GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1) is { } g
            ? Error.New($"The {what} '{g.Key}' is defined more than once.")
            : null;

    // Parent entries keep their order, child entries with the same key replace or refine them,
    // new child entries follow; entries without a key are kept as they are.
    private static T[]? Merge<T>(T[]? parent, T[]? child, Func<T, string?> key, Func<T, T, T> combine)
    {
        if (parent is null || child is null) return child ?? parent;
        var byKey = child.Where(c => key(c) is not null).ToDictionary(c => key(c)!, StringComparer.OrdinalIgnoreCase);
        var merged = parent.Select(pe => key(pe) is { } k && byKey.Remove(k, out var ce) ? combine(pe, ce) : pe).ToList();
        merged.AddRange(child.Where(c => key(c) is null || byKey.ContainsKey(key(c)!)));
        return merged.ToArray();
    }
}
