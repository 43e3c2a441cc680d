/*
 * Flattens a VariableConfig into a record, using an empty name for null, defaults for unset flags,
 * and a lowercased type name.
 */
using Pelsara.ConfigModel.Variables;

namespace Pelsara.App.Services;

public record DeployVariable(string Name, string Type, string Value, bool Secret, bool Required)
{
    public static DeployVariable From(VariableConfig config) => new(
        config.Name ?? "",
        config.Type.GetValueOrDefault().ToString().ToLowerInvariant(),
        config.Value,
        config.Secret.GetValueOrDefault(),
        config.Required.GetValueOrDefault());
}
