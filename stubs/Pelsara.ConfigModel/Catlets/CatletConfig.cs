// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelsara.ConfigModel.Variables;

namespace Pelsara.ConfigModel.Catlets;

/// <summary>A catlet configuration; sections not modelled here (drives, networks, ...) stay in Extra.</summary>
public class CatletConfig
{
    public string? Name { get; set; }
    public string? Parent { get; set; }
    public string? Project { get; set; }
    public string? Environment { get; set; }
    public string? Location { get; set; }
    public string? Store { get; set; }
    public CatletCpuConfig? Cpu { get; set; }
    public CatletMemoryConfig? Memory { get; set; }
    public VariableConfig[]? Variables { get; set; }
    public FodderConfig[]? Fodder { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public CatletConfig Clone()
    {
        var c = (CatletConfig)MemberwiseClone();
        c.Cpu = Cpu?.Clone();
        c.Memory = Memory?.Clone();
        c.Variables = Variables?.Select(v => v.Clone()).ToArray();
        c.Fodder = Fodder?.Select(f => f.Clone()).ToArray();
        c.Extra = Extra is null ? null : new(Extra);
        return c;
    }
}

public class CatletCpuConfig
{
    public int? Count { get; set; }
    public CatletCpuConfig Clone() => (CatletCpuConfig)MemberwiseClone();
}

public class CatletMemoryConfig
{
    public int? Startup { get; set; }
    public int? Minimum { get; set; }
    public int? Maximum { get; set; }
    public CatletMemoryConfig Clone() => (CatletMemoryConfig)MemberwiseClone();
}

/// <summary>A fodder entry; its content, type and other settings stay in Extra.</summary>
public class FodderConfig
{
    public string? Name { get; set; }
    public string? Source { get; set; }
    public bool? Remove { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public FodderConfig Clone()
    {
        var f = (FodderConfig)MemberwiseClone();
        f.Extra = Extra is null ? null : new(Extra);
        return f;
    }
}
