using System;

namespace Pelsara.GuestServices.CloudConfig;

/// <summary>
/// Marks a class as a root-level cloud-init document.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class,
    AllowMultiple = false,
    Inherited = false)]
public sealed class CloudInitRootAttribute : Attribute
{
}

/// <summary>
/// Marks a class or struct as a nested cloud-init record.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct,
    AllowMultiple = false,
    Inherited = false)]
public sealed class CloudInitRecordAttribute : Attribute
{
}

/// <summary>
/// Declares a YAML name, description and platform scope for a property.
/// </summary>
[AttributeUsage(
    AttributeTargets.Property,
    AllowMultiple = false,
    Inherited = false)]
public sealed class CloudInitFieldAttribute : Attribute
{
    /// <summary>
    /// The consumer-facing YAML key.
    /// </summary>
    public string? YamlName { get; init; }

    /// <summary>Description of the field.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Platform scope for this field. Defaults to
    /// <see cref="CloudInitPlatforms.All" />.
    /// </summary>
    public CloudInitPlatforms Platforms { get; init; } = CloudInitPlatforms.All;
}

/// <summary>
/// Declares how the value of a property is merged.
/// </summary>
/// <param name="kind">The merge strategy.</param>
[AttributeUsage(
    AttributeTargets.Property,
    AllowMultiple = false,
    Inherited = false)]
public sealed class MergeBehaviorAttribute(MergeKind kind) : Attribute
{
    /// <summary>The merge strategy.</summary>
    public MergeKind Kind { get; } = kind;

    /// <summary>
    /// Name of the method on the list element type that returns the merge key.
    /// </summary>
    public string? KeyedMergeMethod { get; init; }
}
