// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
namespace Pelsara.ConfigModel.Variables;

public enum VariableType { String, Boolean, Number }

public static class VariableValueRegex
{
    public const string Boolean = @"^(true|false)$";
    public const string Number = @"^-?\d+(\.\d+)?$";
}

public class VariableConfig
{
    public string? Name { get; set; }
    public VariableType? Type { get; set; }
    public string? Value { get; set; }
    public bool? Secret { get; set; }
    public bool? Required { get; set; }

    public VariableConfig Clone() => (VariableConfig)MemberwiseClone();
}
