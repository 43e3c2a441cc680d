namespace Pelsara.GuestServices.CloudConfig;

/// <summary>The list and map actions of cloud-init's <c>merge_how</c>.</summary>
public sealed record CloudInitMergeOptions
{
    public ListMergeAction List { get; init; }
    public DictMergeAction Dict { get; init; }

    /// <summary>cloud-init's defaults: <c>no_replace</c> for lists and maps.</summary>
    public static CloudInitMergeOptions CloudInitDefault { get; } =
        new() { List = ListMergeAction.NoReplace, Dict = DictMergeAction.NoReplace };
}

public enum ListMergeAction { Replace, NoReplace, Append, Prepend }

public enum DictMergeAction { NoReplace, Replace }

[Flags]
public enum CloudInitPlatforms { Linux = 1, Windows = 2, All = Linux | Windows }

/// <summary>The merge rules <see cref="CloudConfigMerge"/> applies to a property.</summary>
public enum MergeKind { Scalar, List, Dict, Record, KeyedList, NonEmpty, Always }
