/*
 * Models the Linux-only sections of CloudConfig: package sources for apt, yum and snap; disk,
 * filesystem and swap setup; resolver settings; configuration-management sections; the random
 * seed; and reporting handlers. Like the shared records, they are sealed and init-only and hold
 * values as given. Fields typed object, or dictionaries of object, take any shape, so callers must
 * inspect those values themselves.
 */
namespace Pelsara.GuestServices.CloudConfig.Linux;

// The nested records of CloudConfig that only Linux guests read.

[CloudInitRecord]
public sealed record AptConfig
{
    public bool? PreserveSourcesList { get; init; }
    /// <summary>
    /// DisableSuites keeps its order as a list. PreserveSourcesList is nullable, so unset differs
    /// from false.
    /// </summary>
    public IReadOnlyList<string>? DisableSuites { get; init; }
    /// <summary>
    /// Primary and Security are ordered lists of mirror entries, each with its own arches, URI and
    /// search settings.
    /// </summary>
    public IReadOnlyList<AptMirrorEntry>? Primary { get; init; }
    public IReadOnlyList<AptMirrorEntry>? Security { get; init; }
    public string? SourcesList { get; init; }
    /// <summary>
    /// Each key maps to one AptSourceEntry; a duplicate key cannot exist in the dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, AptSourceEntry>? Sources { get; init; }
    public string? Conf { get; init; }
    /// <summary>
    /// The four proxy fields are separate strings, and no precedence between them is set here.
    /// </summary>
    public string? HttpProxy { get; init; }
    public string? HttpsProxy { get; init; }
    public string? FtpProxy { get; init; }
    public string? Proxy { get; init; }
    public string? AddAptRepoMatch { get; init; }
}

[CloudInitRecord]
public sealed record AptMirrorEntry
{
    public IReadOnlyList<string>? Arches { get; init; }
    public string? Uri { get; init; }
    /// <summary>
    /// Search and SearchDns are independent; the record keeps both without ordering them.
    /// </summary>
    public IReadOnlyList<string>? Search { get; init; }
    public bool? SearchDns { get; init; }
    /// <summary>
    /// Keyid and Key are both optional and may both be set; the same holds in AptSourceEntry.
    /// </summary>
    public string? Keyid { get; init; }
    public string? Key { get; init; }
    public bool? Prepend { get; init; }
}

[CloudInitRecord]
public sealed record AptSourceEntry
{
    public string? Source { get; init; }
    public string? Keyid { get; init; }
    public string? Keyserver { get; init; }
    public string? Key { get; init; }
    public string? Filename { get; init; }
    /// <summary>
    /// Append is nullable, so an unset value can be told apart from false.
    /// </summary>
    public bool? Append { get; init; }
}

[CloudInitRecord]
public sealed record SnapConfig
{
    public IReadOnlyList<string>? Commands { get; init; }
    public IReadOnlyList<string>? Assertions { get; init; }
}

[CloudInitRecord]
public sealed record YumRepoConfig
{
    /// <summary>
    /// Baseurl and Mirrorlist can both be set; nothing here makes them exclusive.
    /// </summary>
    public string? Baseurl { get; init; }
    public bool? Enabled { get; init; }
    public string? Name { get; init; }
    public string? Gpgkey { get; init; }
    public bool? Gpgcheck { get; init; }
    /// <summary>
    /// MetadataExpire is text, so it is kept exactly as written, while Priority is a number.
    /// </summary>
    public string? MetadataExpire { get; init; }
    public bool? SkipIfUnavailable { get; init; }
    public int? Priority { get; init; }
    public string? Mirrorlist { get; init; }
}

[CloudInitRecord]
public sealed record DiskSetupEntry
{
    public string? TableType { get; init; }
    /// <summary>
    /// Layout is object and accepts a bool, a list or any other value without checks.
    /// </summary>
    public object? Layout { get; init; }
    public bool? Overwrite { get; init; }
}

[CloudInitRecord]
public sealed record FsSetupEntry
{
    public string? Label { get; init; }
    public string? Filesystem { get; init; }
    public string? Device { get; init; }
    /// <summary>
    /// Partition is text, kept as written rather than parsed.
    /// </summary>
    public string? Partition { get; init; }
    public bool? Overwrite { get; init; }
    public string? ReplaceFs { get; init; }
    public IReadOnlyList<string>? ExtraOpts { get; init; }
}

[CloudInitRecord]
public sealed record SwapConfig
{
    public string? Filename { get; init; }
    /// <summary>
    /// Size and Maxsize are text and are not parsed into numbers here.
    /// </summary>
    public string? Size { get; init; }
    public string? Maxsize { get; init; }
}

[CloudInitRecord]
public sealed record ResolvConfConfig
{
    public IReadOnlyList<string>? Nameservers { get; init; }
    public IReadOnlyList<string>? Searchdomains { get; init; }
    public string? Domain { get; init; }
    public IReadOnlyList<string>? Sortlist { get; init; }
    public IReadOnlyDictionary<string, object?>? Options { get; init; }
}

[CloudInitRecord]
public sealed record PhoneHomeConfig
{
    public string? Url { get; init; }
    public IReadOnlyList<string>? Post { get; init; }
    /// <summary>
    /// Tries is a count whose null means unset.
    /// </summary>
    public int? Tries { get; init; }
}

[CloudInitRecord]
public sealed record CaCertsConfig
{
    public bool? RemoveDefaults { get; init; }
    /// <summary>
    /// RemoveDefaults and RemoveDefaultsLegacy are separate flags; the record does not merge them.
    /// </summary>
    public bool? RemoveDefaultsLegacy { get; init; }
    /// <summary>
    /// Trusted holds certificate texts as strings, in their given order.
    /// </summary>
    public IReadOnlyList<string>? Trusted { get; init; }
}

[CloudInitRecord]
public sealed record ChefConfig
{
    public IReadOnlyList<string>? Directories { get; init; }
    public string? ValidationCert { get; init; }
    public string? ValidationKey { get; init; }
    public string? ValidationName { get; init; }
    public string? ServerUrl { get; init; }
    public string? NodeName { get; init; }
    public string? Environment { get; init; }
    public string? LogLevel { get; init; }
    public string? LogLocation { get; init; }
    public string? PidFile { get; init; }
    public string? SslVerifyMode { get; init; }
    public bool? ForceInstall { get; init; }
    public string? OmnibusUrl { get; init; }
    /// <summary>
    /// OmnibusUrlRetries is a number whose null means unset.
    /// </summary>
    public int? OmnibusUrlRetries { get; init; }
    public string? OmnibusVersion { get; init; }
    public string? InstallType { get; init; }
    public IReadOnlyList<string>? RunList { get; init; }
    /// <summary>
    /// InitialAttributes takes values of any type, including nested objects.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? InitialAttributes { get; init; }
    public bool? Exec { get; init; }
    public string? ChefLicense { get; init; }
    public string? EncryptedDataBagSecret { get; init; }
    public bool? ShowTime { get; init; }
}

[CloudInitRecord]
public sealed record AnsibleConfig
{
    public string? PackageName { get; init; }
    public string? InstallMethod { get; init; }
    public string? AnsibleConfigPath { get; init; }
    public string? RunUser { get; init; }
    public AnsibleSetupController? SetupController { get; init; }
    public AnsibleGalaxy? Galaxy { get; init; }
    public AnsiblePull? Pull { get; init; }
}

[CloudInitRecord]
public sealed record AnsibleSetupController
{
    /// <summary>
    /// Repositories and RunAnsible are lists of object, so each item can have any shape.
    /// </summary>
    public IReadOnlyList<object>? Repositories { get; init; }
    public IReadOnlyList<object>? RunAnsible { get; init; }
}

[CloudInitRecord]
public sealed record AnsibleGalaxy
{
    /// <summary>
    /// A list of string lists, in which each inner list is one action.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>>? Actions { get; init; }
}

[CloudInitRecord]
public sealed record AnsiblePull
{
    public string? Url { get; init; }
    public string? PlaybookName { get; init; }
    public bool? AcceptHostKey { get; init; }
    public bool? Clean { get; init; }
    public bool? Full { get; init; }
    public string? ModulePath { get; init; }
    public string? PrivateKey { get; init; }
    public bool? Purge { get; init; }
    /// <summary>
    /// Sleep is a number, while the other pull settings are text or flags.
    /// </summary>
    public int? Sleep { get; init; }
    public string? Tags { get; init; }
    public bool? TrackSubs { get; init; }
    public string? Checkout { get; init; }
}

[CloudInitRecord]
public sealed record PuppetConfig
{
    public bool? Install { get; init; }
    public string? Version { get; init; }
    public string? InstallType { get; init; }
    public string? Collection { get; init; }
    public string? AioInstallUrl { get; init; }
    public bool? Cleanup { get; init; }
    public string? PackageName { get; init; }
    public bool? Exec { get; init; }
    public IReadOnlyList<string>? ExecArgs { get; init; }
    public bool? StartService { get; init; }
    /// <summary>
    /// Conf and CsrAttributes map names to values of any type.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Conf { get; init; }
    public IReadOnlyDictionary<string, object?>? CsrAttributes { get; init; }
}

[CloudInitRecord]
public sealed record SaltMinionConfig
{
    public string? PkgName { get; init; }
    public string? ServiceName { get; init; }
    public string? ConfigDir { get; init; }
    /// <summary>
    /// Conf and Grains take values of any type; their keys are strings.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Conf { get; init; }
    public IReadOnlyDictionary<string, object?>? Grains { get; init; }
    public string? PublicKey { get; init; }
    public string? PrivateKey { get; init; }
}

[CloudInitRecord]
public sealed record RandomSeedConfig
{
    public string? File { get; init; }
    /// <summary>
    /// Data is stored as given, with Encoding naming its form. Command is an ordered list of
    /// strings, and CommandRequired is nullable.
    /// </summary>
    public string? Data { get; init; }
    public string? Encoding { get; init; }
    public IReadOnlyList<string>? Command { get; init; }
    public bool? CommandRequired { get; init; }
}

[CloudInitRecord]
public sealed record ReportingHandlerConfig
{
    public string? Type { get; init; }
    /// <summary>
    /// Timeout and Retries are numbers whose null means unset.
    /// </summary>
    public int? Timeout { get; init; }
    public int? Retries { get; init; }
    public string? Endpoint { get; init; }
    public string? ConsumerKey { get; init; }
    public string? TokenKey { get; init; }
    public string? ConsumerSecret { get; init; }
    public string? TokenSecret { get; init; }
    public string? Level { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}
