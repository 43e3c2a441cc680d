/*
 * Holds one cloud-config document as an immutable record tree. Each top-level key is an init-only
 * property, nested sections are records of their own, and keys that take either a bool or a string
 * use BoolOrString. Record equality compares each property, but lists and dictionaries compare by
 * reference, so two documents built from separate but equal lists are not equal.
 */
using Pelsara.GuestServices.CloudConfig.Linux;

namespace Pelsara.GuestServices.CloudConfig;

/// <summary>A cloud-init cloud-config document.</summary>
[CloudInitRoot]
public sealed record CloudConfig
{
    /// <summary>
    /// Nullable, so an unset key stays null and can be told apart from false, zero or an empty
    /// list.
    /// </summary>
    public string? Hostname { get; init; }
    public string? Fqdn { get; init; }
    public bool? PreserveHostname { get; init; }
    public bool? PreferFqdnOverHostname { get; init; }
    public IReadOnlyList<UserConfig>? Users { get; init; }
    public IReadOnlyList<GroupConfig>? Groups { get; init; }
    public ChpasswdConfig? Chpasswd { get; init; }
    /// <summary>
    /// A top-level password exists beside Chpasswd and the per-user fields; nothing in this record
    /// reconciles them.
    /// </summary>
    public string? Password { get; init; }
    public bool? SshPwauth { get; init; }
    public IReadOnlyList<string>? SshAuthorizedKeys { get; init; }
    public SshConfig? Ssh { get; init; }
    public IReadOnlyList<WriteFileConfig>? WriteFiles { get; init; }
    /// <summary>
    /// Runcmd and Bootcmd share RuncmdEntry as their element type.
    /// </summary>
    public IReadOnlyList<RuncmdEntry>? Runcmd { get; init; }
    public GrowpartConfig? Growpart { get; init; }
    public NtpConfig? Ntp { get; init; }
    public string? Timezone { get; init; }
    public string? Locale { get; init; }
    public KeyboardConfig? Keyboard { get; init; }
    public LicenseConfig? License { get; init; }
    public EgsConfig? Egs { get; init; }
    public AptConfig? Apt { get; init; }
    /// <summary>
    /// Typed as object, so any value is accepted. The same holds for the entries of Packages and
    /// the values of Output.
    /// </summary>
    public object? AptPipelining { get; init; }
    public IReadOnlyList<object>? Packages { get; init; }
    public bool? PackageUpdate { get; init; }
    public bool? PackageUpgrade { get; init; }
    public bool? PackageRebootIfRequired { get; init; }
    public SnapConfig? Snap { get; init; }
    public IReadOnlyDictionary<string, YumRepoConfig>? YumRepos { get; init; }
    public string? YumRepoDir { get; init; }
    public IReadOnlyDictionary<string, DiskSetupEntry>? DiskSetup { get; init; }
    public IReadOnlyList<FsSetupEntry>? FsSetup { get; init; }
    /// <summary>
    /// Each inner list is one row of fields, and any field in a row may be null.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string?>>? Mounts { get; init; }
    public IReadOnlyList<string?>? MountDefaultFields { get; init; }
    public SwapConfig? Swap { get; init; }
    /// <summary>
    /// A struct, not nullable: an unset value is default(BoolOrString), so check IsEmpty rather
    /// than comparing with null. ResizeRootfs works the same way.
    /// </summary>
    public BoolOrString ManageEtcHosts { get; init; }
    public bool? ManageResolvConf { get; init; }
    public ResolvConfConfig? ResolvConf { get; init; }
    public IReadOnlyList<RuncmdEntry>? Bootcmd { get; init; }
    public PowerStateConfig? PowerState { get; init; }
    public PhoneHomeConfig? PhoneHome { get; init; }
    public string? FinalMessage { get; init; }
    public CaCertsConfig? CaCerts { get; init; }
    public bool? DisableRoot { get; init; }
    public string? DisableRootOpts { get; init; }
    public ChefConfig? Chef { get; init; }
    public AnsibleConfig? Ansible { get; init; }
    public PuppetConfig? Puppet { get; init; }
    public SaltMinionConfig? SaltMinion { get; init; }
    public bool? DisableEc2Metadata { get; init; }
    public bool? Migrate { get; init; }
    public bool? SshDeleteKeys { get; init; }
    public IReadOnlyList<string>? SshGenKeyTypes { get; init; }
    public IReadOnlyList<string>? SshImportId { get; init; }
    public IReadOnlyDictionary<string, string>? SshKeys { get; init; }
    public SshPublishHostKeysConfig? SshPublishHostKeys { get; init; }
    public string? ByobuByDefault { get; init; }
    public BoolOrString ResizeRootfs { get; init; }
    public string? LocaleConfigFile { get; init; }
    public RandomSeedConfig? RandomSeed { get; init; }
    public IReadOnlyDictionary<string, object?>? Output { get; init; }
    public IReadOnlyDictionary<string, ReportingHandlerConfig>? Reporting { get; init; }
    public bool? UpdateEtcHosts { get; init; }
    public bool? UpdateHostname { get; init; }
}

/// <summary>A key that takes a bool or a string (manage_etc_hosts, resize_rootfs, power_state.condition).</summary>
[CloudInitRecord]
public readonly record struct BoolOrString(bool? Bool, string? Text)
{
    /// <summary>
    /// default(BoolOrString) is empty, while new BoolOrString(false, null) is not, because false is
    /// a value. Nothing stops both fields from being set.
    /// </summary>
    public bool IsEmpty => Bool is null && Text is null;
}
