/*
 * Defines the nested sections of CloudConfig as sealed records with init-only, mostly nullable
 * properties. A section is built once and changed only through with-expressions, which copy the
 * references of lists rather than the lists themselves. A null property means the key is unset,
 * and no record checks values or how fields combine.
 */
namespace Pelsara.GuestServices.CloudConfig;

// The nested records of CloudConfig that every platform reads.

[CloudInitRecord]
public sealed record UserConfig
{
    public string? Name { get; init; }
    /// <summary>
    /// Passwd, PlainTextPasswd and HashedPasswd are independent; the record does not choose between
    /// them or forbid setting more than one.
    /// </summary>
    public string? Passwd { get; init; }
    public string? PlainTextPasswd { get; init; }
    public string? HashedPasswd { get; init; }
    public bool? LockPasswd { get; init; }
    public IReadOnlyList<string>? Groups { get; init; }
    public IReadOnlyList<string>? SshAuthorizedKeys { get; init; }
    /// <summary>
    /// Inactive and Expiredate are kept as text, while Uid is a number whose null means unset.
    /// </summary>
    public string? Inactive { get; init; }
    public string? Shell { get; init; }
    public string? HomeDir { get; init; }
    public string? PrimaryGroup { get; init; }
    public IReadOnlyList<string>? Sudo { get; init; }
    public bool? System { get; init; }
    public string? Gecos { get; init; }
    public IReadOnlyList<string>? SshImportId { get; init; }
    public bool? SshRedirectUser { get; init; }
    public string? Expiredate { get; init; }
    public bool? NoCreateHome { get; init; }
    public bool? NoUserGroup { get; init; }
    public bool? NoLogInit { get; init; }
    public string? SelinuxUser { get; init; }
    public int? Uid { get; init; }
    public string? Snapuser { get; init; }
}

[CloudInitRecord]
public sealed record GroupConfig
{
    public string? Name { get; init; }
    public int? Gid { get; init; }
    public IReadOnlyList<string>? Members { get; init; }
}

[CloudInitRecord]
public sealed record ChpasswdConfig
{
    public bool? Expire { get; init; }
    /// <summary>
    /// Users holds structured entries and List holds a single text block; both can be set at once.
    /// </summary>
    public IReadOnlyList<ChpasswdListEntry>? Users { get; init; }
    public string? List { get; init; }
}

[CloudInitRecord]
public sealed record ChpasswdListEntry
{
    public string? Name { get; init; }
    public string? Password { get; init; }
    public string? Type { get; init; }
}

[CloudInitRecord]
public sealed record SshConfig
{
    public bool? EmitKeysToConsole { get; init; }
    public bool? InstallOpenssh { get; init; }
}

[CloudInitRecord]
public sealed record WriteFileConfig
{
    public string? Path { get; init; }
    public string? Content { get; init; }
    public string? Owner { get; init; }
    public string? Permissions { get; init; }
    /// <summary>
    /// Null leaves Append or Defer unset, which a consumer can tell apart from an explicit false.
    /// </summary>
    public bool? Append { get; init; }
    public bool? Defer { get; init; }
    /// <summary>
    /// Encoding names how Content is encoded; the record stores Content as given and decodes
    /// nothing.
    /// </summary>
    public string? Encoding { get; init; }
}

[CloudInitRecord]
public sealed record RuncmdEntry
{
    /// <summary>
    /// Not nullable, so an entry built without it is false. Command and Argv can both be set, and
    /// nothing here keeps them exclusive.
    /// </summary>
    public bool IsShellCommand { get; init; }
    public string? Command { get; init; }
    public IReadOnlyList<string>? Argv { get; init; }
}

[CloudInitRecord]
public sealed record GrowpartConfig
{
    public string? Mode { get; init; }
    public IReadOnlyList<string>? Devices { get; init; }
}

[CloudInitRecord]
public sealed record NtpConfig
{
    public bool? Enabled { get; init; }
    public IReadOnlyList<string>? Servers { get; init; }
    public IReadOnlyList<string>? Pools { get; init; }
    public bool? RealTimeClockUtc { get; init; }
}

[CloudInitRecord]
public sealed record KeyboardConfig
{
    public string? Layout { get; init; }
    public string? Model { get; init; }
    public string? Variant { get; init; }
    public string? Options { get; init; }
}

[CloudInitRecord]
public sealed record LicenseConfig
{
    public string? ProductKey { get; init; }
    public bool? Activate { get; init; }
    public string? KmsHost { get; init; }
    public bool? SetAvma { get; init; }
    /// <summary>
    /// SetAvma, SetKms and Rearm are separate flags; nothing rules out setting several of them to
    /// true.
    /// </summary>
    public bool? SetKms { get; init; }
    public bool? Rearm { get; init; }
    public bool? Force { get; init; }
}

[CloudInitRecord]
public sealed record EgsConfig
{
    /// <summary>
    /// Settings and Update are separate sections, and either may be null.
    /// </summary>
    public EgsSettingsConfig? Settings { get; init; }
    public EgsUpdateConfig? Update { get; init; }
}

[CloudInitRecord]
public sealed record EgsSettingsConfig
{
    public bool? RemoteAccess { get; init; }
    public bool? Provisioning { get; init; }
    public bool? KvpAuth { get; init; }
    public bool? PortForwarding { get; init; }
}

[CloudInitRecord]
public sealed record EgsUpdateConfig
{
    public bool? Enabled { get; init; }
    public string? Version { get; init; }
    public string? Channel { get; init; }
}

[CloudInitRecord]
public sealed record PowerStateConfig
{
    public string? Mode { get; init; }
    /// <summary>
    /// Delay is text, while Timeout is a number.
    /// </summary>
    public string? Delay { get; init; }
    public string? Message { get; init; }
    public int? Timeout { get; init; }
    /// <summary>
    /// Condition is a BoolOrString struct, so an unset condition is its default value, for which
    /// IsEmpty is true.
    /// </summary>
    public BoolOrString Condition { get; init; }
}

[CloudInitRecord]
public sealed record SshPublishHostKeysConfig
{
    public bool? Enabled { get; init; }
    public IReadOnlyList<string>? Blacklist { get; init; }
}
