/*
 * Holds a fixed, in-memory table that maps each cloud-config YAML key to the platforms it applies
 * to, a human-readable description and a test that says whether a given CloudConfig actually sets
 * that key. The table is built once when the static class is first used and never changes
 * afterwards. Callers look up an entry by its YamlName and combine its Platforms flags with its
 * Present predicate. This lets them decide, for one parsed CloudConfig, whether a key that is set
 * is also meaningful on the current platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelsara.GuestServices.CloudConfig;

/// <summary>
/// Single-source-of-truth catalogue of cloud-config YAML fields with
/// their per-platform availability. Drives:
///
///   1. Unknown-key warnings — when a user's user-data contains a field
///      the active platform doesn't understand, we warn once with a
///      message naming the next platform in the fallback chain that
///      reads the key. Keys no modeled platform reads (Other, or a
///      platform with no YAML mapping yet) produce no warning.
///   2. Agent-side guards — each YamlMerge consumer asks the inventory
///      whether a field applies before mutating host state.
///   3. Operator guidance — the inventory entries are the canonical
///      list referenced when onboarding new content or debugging a
///      "why did my key do nothing" report.
///
/// Adding a new field: append it to the appropriate section below with
/// accurate platform flags, then update the agent consumer. The Present
/// predicate tells the unknown-key detector whether the field is in use
/// (only warns when actually present in user-data, not when accepted by
/// schema-decode but absent).
/// </summary>
public static class CloudConfigPlatformInventory
{
    /// <summary>
    /// One field's metadata. <see cref="YamlName"/> matches the
    /// cloud-init YAML key the model's [YamlMember] decorator emits.
    /// <see cref="Present"/> reports whether a given CloudConfig
    /// instance carries the field — used by the unknown-key
    /// detector to avoid spamming warnings for absent fields.
    /// </summary>
    public sealed record FieldEntry(
        string YamlName,
        CloudInitPlatforms Platforms,
        string Description,
        Func<CloudConfig, bool> Present);

    /// <summary>
    /// Array order follows the section comments and has no effect on lookups. Each Present
    /// predicate reads its argument directly, so it must be given a non-null CloudConfig or it
    /// throws. Presence is judged by the field's type. Strings count only when non-empty. Most
    /// lists count only when they have at least one item, so users: [] is reported absent. Nullable
    /// flags count whenever HasValue, so preserve_hostname: false is reported present. Objects
    /// count when non-null. manage_etc_hosts and resize_rootfs count when not IsEmpty. packages and
    /// apt_pipelining count whenever they are non-null, so an empty list still counts as present.
    /// </summary>
    public static IReadOnlyList<FieldEntry> Fields { get; } = new FieldEntry[]
    {
        // Identity (universal — same wire-format semantics on every
        // platform; only the side-effect differs).
        new("hostname", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => !string.IsNullOrEmpty(c.Hostname)),
        new("fqdn", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => !string.IsNullOrEmpty(c.Fqdn)),
        new("preserve_hostname", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.PreserveHostname.HasValue),
        new("prefer_fqdn_over_hostname", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.PreferFqdnOverHostname.HasValue),

        // Identity + auth (universal — produce equivalent host state
        // regardless of OS).
        new("users", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Users is { Count: > 0 }),
        new("groups", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Groups is { Count: > 0 }),
        new("chpasswd", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Chpasswd is not null),
        new("password", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => !string.IsNullOrEmpty(c.Password)),
        new("ssh_pwauth", CloudInitPlatforms.All,
            "Toggle OpenSSH PasswordAuthentication (Windows: written to the sshd_config.d drop-in)",
            c => c.SshPwauth.HasValue),
        new("ssh_authorized_keys", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.SshAuthorizedKeys is { Count: > 0 }),
        new("ssh", CloudInitPlatforms.All,
            "OpenSSH daemon configuration (emit_keys_to_console; pelsara install_openssh extension)",
            c => c.Ssh is not null),

        // File + exec primitives (Linux: writes files / runs scripts;
        // Windows: pelsara-native bundle extension writes files /
        // invokes scripts with base64 transport).
        new("write_files", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.WriteFiles is { Count: > 0 }),
        new("runcmd", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Runcmd is { Count: > 0 }),

        // Storage / filesystem (Linux: parted/growpart/etc.;
        // Windows: growpart only).
        new("growpart", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Growpart is not null),

        // Networking infrastructure (Linux: timesyncd/chrony/resolv.conf).
        new("ntp", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Ntp is not null),

        // Locale / time zone (Linux: timedatectl/localectl/tzdata;
        // Windows: tzutil / Set-WinSystemLocale / Set-TimeZone).
        new("timezone", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => !string.IsNullOrEmpty(c.Timezone)),
        new("locale", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => !string.IsNullOrEmpty(c.Locale)),
        new("keyboard", CloudInitPlatforms.All, "Linux-only cloud-init key",
            c => c.Keyboard is not null),

        // Activation (Windows: slmgr.vbs / ProductKey; cloud-init has no
        // activation analog — see Pelsara.GuestServices.CloudConfig.md
        // "pelsara extensions" → License).
        new("license", CloudInitPlatforms.Windows,
            "Windows activation (AVMA / KMS / product key); no Linux equivalent",
            c => c.License is not null),

        // egs — pelsara guest-services agent configuration (Windows: capability
        // switches + self-update on the agent YAML).
        new("egs", CloudInitPlatforms.Windows,
            "pelsara guest-services agent configuration (capability switches + self-update)",
            c => c.Egs is not null),

        // Package / package-source management (Linux only — Windows has
        // WindowsUpdate/winget but no semantic equivalent yet; agent
        // skips on Windows).
        new("apt", CloudInitPlatforms.Linux,
            "Linux APT package source configuration; no-op on Windows",
            c => c.Apt is not null),
        new("apt_pipelining", CloudInitPlatforms.Linux,
            "Linux APT pipelining; no-op on Windows",
            c => c.AptPipelining != null),
        new("packages", CloudInitPlatforms.Linux,
            "Linux package list (no Windows package-manager binding yet)",
            c => c.Packages != null),
        new("package_update", CloudInitPlatforms.Linux,
            "Linux package-manager refresh; no-op on Windows",
            c => c.PackageUpdate.HasValue),
        new("package_upgrade", CloudInitPlatforms.Linux,
            "Linux package-manager upgrade; no-op on Windows",
            c => c.PackageUpgrade.HasValue),
        new("package_reboot_if_required", CloudInitPlatforms.Linux,
            "Linux post-upgrade reboot trigger; no-op on Windows",
            c => c.PackageRebootIfRequired.HasValue),
        new("snap", CloudInitPlatforms.Linux,
            "Linux Snap configuration; no-op on Windows",
            c => c.Snap is not null),
        new("yum_repos", CloudInitPlatforms.Linux,
            "Linux YUM repositories; no-op on Windows",
            c => c.YumRepos is { Count: > 0 }),
        new("yum_repo_dir", CloudInitPlatforms.Linux,
            "Linux YUM repo directory; no-op on Windows",
            c => !string.IsNullOrEmpty(c.YumRepoDir)),

        // Disk / mount / swap / hosts / resolv.conf (Linux: full feature
        // set; Windows: agent no-op).
        new("disk_setup", CloudInitPlatforms.Linux,
            "Linux disk-partition setup (use 'growpart' on Windows)",
            c => c.DiskSetup is { Count: > 0 }),
        new("fs_setup", CloudInitPlatforms.Linux,
            "Linux filesystem-setup directives; no-op on Windows",
            c => c.FsSetup is { Count: > 0 }),
        new("mounts", CloudInitPlatforms.Linux,
            "Linux mount points; no-op on Windows",
            c => c.Mounts is { Count: > 0 }),
        new("mount_default_fields", CloudInitPlatforms.Linux,
            "Linux mount default fields; no-op on Windows",
            c => c.MountDefaultFields is { Count: > 0 }),
        new("swap", CloudInitPlatforms.Linux,
            "Linux swap file; no-op on Windows",
            c => c.Swap is not null),
        new("manage_etc_hosts", CloudInitPlatforms.Linux,
            "Linux /etc/hosts management; no-op on Windows",
            c => !c.ManageEtcHosts.IsEmpty),
        new("manage_resolv_conf", CloudInitPlatforms.Linux,
            "Linux /etc/resolv.conf management; no-op on Windows",
            c => c.ManageResolvConf.HasValue),
        new("resolv_conf", CloudInitPlatforms.Linux,
            "Linux /etc/resolv.conf contents (use 'network-config' on Windows)",
            c => c.ResolvConf is not null),

        // Behavioural hooks.
        new("bootcmd", CloudInitPlatforms.Linux,
            "cloud-init bootcmd (not yet implemented on Windows)",
            c => c.Bootcmd is { Count: > 0 }),
        new("power_state", CloudInitPlatforms.All,
            "Linux-only cloud-init key",
            c => c.PowerState is not null),
        new("phone_home", CloudInitPlatforms.Linux,
            "cloud-init phone_home (not yet implemented)",
            c => c.PhoneHome is not null),
        new("final_message", CloudInitPlatforms.Linux,
            "cloud-init final_message (not yet implemented)",
            c => !string.IsNullOrEmpty(c.FinalMessage)),

        // Trust + cert management (Linux: ca-certificates.crt updates;
        // Windows: cert store insertion not yet wired).
        new("ca_certs", CloudInitPlatforms.Linux,
            "CA certificate installation (not yet implemented; Windows cert store differs)",
            c => c.CaCerts is not null),

        // Privileged-account login (Windows: built-in Administrator via
        // RID-500 SID resolution).
        new("disable_root", CloudInitPlatforms.All,
            "Deny OpenSSH login for the privileged account (Windows: built-in Administrator via RID-500 SID)",
            c => c.DisableRoot.HasValue),
        new("disable_root_opts", CloudInitPlatforms.Linux,
            "Linux root account management; no-op on Windows",
            c => !string.IsNullOrEmpty(c.DisableRootOpts)),

        // Provisioning bootstrappers (Linux: cloud-init installs +
        // configures Chef/Ansible/Puppet/Salt; Windows: not yet).
        new("chef", CloudInitPlatforms.Linux,
            "Chef bootstrap (future)",
            c => c.Chef is not null),
        new("ansible", CloudInitPlatforms.Linux,
            "Ansible bootstrap (future)",
            c => c.Ansible is not null),
        new("puppet", CloudInitPlatforms.Linux,
            "Puppet bootstrap (future)",
            c => c.Puppet is not null),
        new("salt_minion", CloudInitPlatforms.Linux,
            "Salt minion bootstrap (future)",
            c => c.SaltMinion is not null),

        // Cloud-init framework toggles (Linux semantics; no Windows
        // analog because there's no EC2-style metadata poll and no
        // cloud-init state migration).
        new("disable_ec2_metadata", CloudInitPlatforms.Linux,
            "Linux EC2 metadata polling toggle; no-op on Windows",
            c => c.DisableEc2Metadata.HasValue),
        new("migrate", CloudInitPlatforms.Linux,
            "Linux cloud-init state migration; no-op on Windows",
            c => c.Migrate.HasValue),

        // SSH-specific (pelsara windows agent extension; uses cloud-init's
        // native openssh module on Linux).
        new("ssh_deletekeys", CloudInitPlatforms.All,
            "Delete existing ssh host keys before regenerating (fresh per-instance identity)",
            c => c.SshDeleteKeys.HasValue),
        new("ssh_genkeytypes", CloudInitPlatforms.All,
            "ssh host-key types to generate (Windows: ed25519/ecdsa/rsa; DSA rejected)",
            c => c.SshGenKeyTypes is { Count: > 0 }),
        new("ssh_import_id", CloudInitPlatforms.Linux,
            "Linux ssh-import-id (Launchpad/GitHub fetch); no Windows path yet",
            c => c.SshImportId is { Count: > 0 }),
        new("ssh_keys", CloudInitPlatforms.All,
            "Operator-supplied ssh host keys (Windows: written to C:\\ProgramData\\ssh and ACL-hardened)",
            c => c.SshKeys is { Count: > 0 }),
        new("ssh_publish_hostkeys", CloudInitPlatforms.All,
            "Publish ssh host keys (Windows: via the SshHostKeysReported reporting event)",
            c => c.SshPublishHostKeys is not null),

        // System / cloud-init framework knobs (Linux semantics; no
        // Windows equivalent — Windows has no byobu, no cloud-init
        // root-fs growth daemon, and no /etc/locale.conf).
        new("byobu_by_default", CloudInitPlatforms.Linux,
            "Linux byobu auto-launch toggle; no-op on Windows",
            c => !string.IsNullOrEmpty(c.ByobuByDefault)),
        new("resize_rootfs", CloudInitPlatforms.Linux,
            "Linux root filesystem resize toggle; no-op on Windows",
            c => !c.ResizeRootfs.IsEmpty),
        new("locale_configfile", CloudInitPlatforms.Linux,
            "Linux locale config file path; no-op on Windows",
            c => !string.IsNullOrEmpty(c.LocaleConfigFile)),
        new("random_seed", CloudInitPlatforms.Linux,
            "Linux RNG seeding; no-op on Windows",
            c => c.RandomSeed is not null),

        // cloud-init framework: log redirection hooks. No Windows
        // equivalent — the egs agent writes its own log under
        // %ProgramData%\Pelsara\guest-services\logs\.
        new("output", CloudInitPlatforms.Linux,
            "Linux cloud-init output redirection; no-op on Windows",
            c => c.Output is { Count: > 0 }),
        new("reporting", CloudInitPlatforms.Linux,
            "Linux cloud-init reporting handlers; no-op on Windows",
            c => c.Reporting is { Count: > 0 }),

        // Hostname / hosts refresh toggles (Linux semantics).
        new("update_etc_hosts", CloudInitPlatforms.Linux,
            "Linux /etc/hosts update toggle; no-op on Windows",
            c => c.UpdateEtcHosts.HasValue),
        new("update_hostname", CloudInitPlatforms.Linux,
            "Linux hostname refresh toggle; no-op on Windows",
            c => c.UpdateHostname.HasValue),
    };
}
