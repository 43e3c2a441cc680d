/*
 * Combines two cloud-config objects into a new one, layering the right-hand config over the
 * left-hand one. Merge builds a fresh CloudConfig and handles each property by its kind. Scalars
 * take right's value unless it is null. Plain lists go through Concat, keyed maps through
 * MergeDict, and user, group and chpasswd entry lists through MergeByName. Nested objects go to
 * per-type methods that recurse in the same way. Every helper receives the same
 * CloudInitMergeOptions, whose List and Dict settings decide whether collections are replaced,
 * kept, prepended, appended or unioned. When one side is null or empty, a helper may hand back the
 * other side's list, dictionary or object unchanged instead of a copy.
 */
using Pelsara.GuestServices.CloudConfig.Linux;

namespace Pelsara.GuestServices.CloudConfig;

/// <summary>
/// Provides merge functionality for <see cref="CloudConfig"/> and nested configuration types.
/// </summary>
public static class CloudConfigMerge
{
    /// <summary>
    /// Merges <paramref name="right"/> on top of <paramref name="left"/> using
    /// cloud-init's default merge options.
    /// </summary>
    public static CloudConfig Merge(CloudConfig left, CloudConfig right)
    {
        // Uses the fixed CloudInitDefault options, so callers needing other list or dict behaviour
        // must call the three-argument overload.
        return Merge(left, right, CloudInitMergeOptions.CloudInitDefault);
    }

    // === User/Group merge (match-and-merge by name, not simple concatenation) ===

    private static UserConfig MergeUser(UserConfig left, UserConfig right, CloudInitMergeOptions options)
    {
        // Called by MergeByName only after two users have matched by name, and only when
        // options.List is neither Replace nor NoReplace. MergeByName always passes the original
        // right-hand user as this method's right, so right's non-null scalars win in both append
        // and prepend order. A right-side false or 0 still overrides left; only null falls back.
        // The list fields go back through Concat with the same options. For example, with Append,
        // left Groups [a] and right Groups [b] give [a, b].
        return new UserConfig
        {
            Name = right.Name ?? left.Name,
            Passwd = right.Passwd ?? left.Passwd,
            PlainTextPasswd = right.PlainTextPasswd ?? left.PlainTextPasswd,
            HashedPasswd = right.HashedPasswd ?? left.HashedPasswd,
            LockPasswd = right.LockPasswd ?? left.LockPasswd,
            Groups = Concat(left.Groups, right.Groups, options),
            SshAuthorizedKeys = Concat(left.SshAuthorizedKeys, right.SshAuthorizedKeys, options),
            Inactive = right.Inactive ?? left.Inactive,
            Shell = right.Shell ?? left.Shell,
            HomeDir = right.HomeDir ?? left.HomeDir,
            PrimaryGroup = right.PrimaryGroup ?? left.PrimaryGroup,
            Sudo = Concat(left.Sudo, right.Sudo, options),
            System = right.System ?? left.System,
            Gecos = right.Gecos ?? left.Gecos,
            SshImportId = Concat(left.SshImportId, right.SshImportId, options),
            SshRedirectUser = right.SshRedirectUser ?? left.SshRedirectUser,
            Expiredate = right.Expiredate ?? left.Expiredate,
            NoCreateHome = right.NoCreateHome ?? left.NoCreateHome,
            NoUserGroup = right.NoUserGroup ?? left.NoUserGroup,
            NoLogInit = right.NoLogInit ?? left.NoLogInit,
            SelinuxUser = right.SelinuxUser ?? left.SelinuxUser,
            Uid = right.Uid ?? left.Uid,
            Snapuser = right.Snapuser ?? left.Snapuser,
        };
    }

    /// <summary>
    /// Same rules as MergeUser: right's Gid wins unless null, and Members are combined by Concat
    /// under the current list action.
    /// </summary>
    private static GroupConfig MergeGroup(GroupConfig left, GroupConfig right, CloudInitMergeOptions options)
    {
        return new GroupConfig
        {
            Name = right.Name ?? left.Name,
            Gid = right.Gid ?? left.Gid,
            Members = Concat(left.Members, right.Members, options),
        };
    }

    /// <summary>
    /// All three fields are scalars with right-over-left fallback. Entries arrive here already
    /// matched by ordinal name equality, so Name resolves to that same string either way.
    /// </summary>
    private static ChpasswdListEntry MergeChpasswdEntry(
        ChpasswdListEntry left, ChpasswdListEntry right, CloudInitMergeOptions options)
    {
        return new ChpasswdListEntry
        {
            Name = right.Name ?? left.Name,
            Password = right.Password ?? left.Password,
            Type = right.Type ?? left.Type,
        };
    }

    // === Sequence merge ===

    private static IReadOnlyList<T>? Concat<T>(
        IReadOnlyList<T>? left, IReadOnlyList<T>? right, CloudInitMergeOptions options)
    {
        // The list action decides the whole result; the lists' elements are never compared or
        // deduplicated here.
        switch (options.List)
        {
            case ListMergeAction.Replace:
                // A non-null right replaces left even when it is empty. For example, left [a] and
                // right [] give []; only a null right keeps left.
                return right ?? left;

            case ListMergeAction.NoReplace:
                // Left survives only if it has at least one element; otherwise right is returned
                // as it is, which may be null or empty. For example, left [] and right [b] give
                // [b].
                return left is { Count: > 0 } ? left : right;

            case ListMergeAction.Prepend:
                // Right's elements come first. For example, left [a, b] and right [c] give [c, a,
                // b].
                return ConcatInOrder(right, left);

            case ListMergeAction.Append:
            // Any action value not listed above also appends. For example, left [a, b] and right
            // [c] give [a, b, c].
            default:
                return ConcatInOrder(left, right);
        }
    }

    /// <summary>
    /// Builds a new list only when both inputs have elements; otherwise the non-empty input itself
    /// is returned, so the caller may receive the same list instance it passed in.
    /// </summary>
    private static IReadOnlyList<T>? ConcatInOrder<T>(IReadOnlyList<T>? first, IReadOnlyList<T>? second)
    {
        // When both sides are empty or null, second is returned. So first = [] and second = null
        // yield null, while first = null and second = [] yield [].
        if (first is null || first.Count == 0)
            return second;
        if (second is null || second.Count == 0)
            return first;

        // Presizing to the combined count avoids regrowth while both ranges are copied.
        var result = new List<T>(first.Count + second.Count);
        result.AddRange(first);
        result.AddRange(second);
        return result;
    }

    /// <summary>
    /// Shallow dictionary merge with no per-value merging. Replace returns right ?? left, and every
    /// other Dict action unions the keys, with right's value winning on a shared key.
    /// </summary>
    private static IReadOnlyDictionary<TKey, TValue>? MergeDict<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue>? left,
        IReadOnlyDictionary<TKey, TValue>? right,
        CloudInitMergeOptions options)
        where TKey : notnull
    {
        // Under Replace a non-null right, even an empty one, discards all of left's keys.
        if (options.Dict == DictMergeAction.Replace)
            return right ?? left;

        // When either side is null or empty, the other dictionary instance is returned as is, with
        // no copy.
        if (left is null || left.Count == 0)
            return right;
        if (right is null || right.Count == 0)
            return left;

        // The new Dictionary compares keys with EqualityComparer<TKey>.Default, whatever comparer
        // the input dictionaries used.
        var result = new Dictionary<TKey, TValue>(left.Count + right.Count);
        foreach (var kvp in left)
            result[kvp.Key] = kvp.Value;
        // Right is copied after left, so it overwrites on a shared key. For example, left {a:1,
        // b:2} and right {b:3, c:4} give {a:1, b:3, c:4}.
        foreach (var kvp in right)
            result[kvp.Key] = kvp.Value;
        return result;
    }

    /// <summary>
    /// Like the shallow MergeDict, but a key present on both sides has its two values combined by
    /// the supplied merge function instead of right simply overwriting. Replace and the empty-side
    /// shortcuts behave exactly as in the other overload.
    /// </summary>
    private static IReadOnlyDictionary<TKey, TValue>? MergeDict<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue>? left,
        IReadOnlyDictionary<TKey, TValue>? right,
        Func<TValue, TValue, CloudInitMergeOptions, TValue?> merge,
        CloudInitMergeOptions options)
        where TKey : notnull
    {
        if (options.Dict == DictMergeAction.Replace)
            return right ?? left;

        if (left is null || left.Count == 0)
            return right;
        if (right is null || right.Count == 0)
            return left;

        var result = new Dictionary<TKey, TValue>(left.Count + right.Count);
        foreach (var kvp in left)
            result[kvp.Key] = kvp.Value;

        foreach (var kvp in right)
        {
            // Because left was loaded first, any hit here is a key shared with left. Existing
            // holds left's value and is passed as the merge function's left argument, keeping
            // right-over-left precedence inside the nested merge.
            if (result.TryGetValue(kvp.Key, out var existing))
            {
                var merged = merge(existing, kvp.Value, options);
                // A null merge result leaves left's value in place. With the nested merge methods
                // passed from Merge, null comes back only when both values are null.
                if (merged is not null)
                    result[kvp.Key] = merged;
            }
            else
            {
                // Keys found only in right are added with right's value unchanged.
                result[kvp.Key] = kvp.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Match-and-merge by name.
    /// Used for <c>users</c>, <c>groups</c>, and <c>chpasswd.users</c>.
    /// </summary>
    private static IReadOnlyList<T>? MergeByName<T>(
        IReadOnlyList<T>? left,
        IReadOnlyList<T>? right,
        Func<T, string?> nameSelector,
        Func<T, T, CloudInitMergeOptions, T?> merge,
        CloudInitMergeOptions options)
        where T : class
    {
        // Merges lists whose elements are matched by name, combining same-named elements with the
        // merge function instead of listing both. Replace and NoReplace return whole lists exactly
        // as Concat does, before any matching takes place.
        switch (options.List)
        {
            case ListMergeAction.Replace:
                return right ?? left;

            case ListMergeAction.NoReplace:
                return left is { Count: > 0 } ? left : right;
        }

        // If either side is empty or null, the other list is returned untouched. Same-named
        // duplicates within that list are therefore not combined.
        if (left is null || left.Count == 0)
            return right;
        if (right is null || right.Count == 0)
            return left;

        // Prepend puts right's elements first. Any other action value that reaches this point
        // takes the append layout.
        var prepend = options.List == ListMergeAction.Prepend;
        var first = prepend ? right : left;
        var second = prepend ? left : right;

        // when appending, second's objects are merged on top of first's at first's position
        var secondMergesIntoFirst = !prepend;

        // indexByName maps each name to its position in result. It uses ordinal comparison, so
        // names that differ only in case do not match.
        var result = new List<T>(left.Count + right.Count);
        var indexByName = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var item in first)
        {
            var name = nameSelector(item);
            // Elements with a null name are never indexed and so can never be matched. If a name
            // repeats in first, the later position overwrites the index, so a match from second
            // merges into the last occurrence.
            if (name is not null)
                indexByName[name] = result.Count;
            result.Add(item);
        }

        foreach (var item in second)
        {
            var name = nameSelector(item);
            // A hit means an element with the same name already sits in result, either from first
            // or added earlier from second.
            if (name is not null && indexByName.TryGetValue(name, out var existingIndex))
            {
                // The argument order keeps the original right-hand element as merge's right in
                // both modes. Trace with Prepend, left [alice(shell=x), bob] and right
                // [alice(shell=y), carol]: first is right, so result starts as [alice, carol].
                // Left's alice then calls merge(leftAlice, rightAlice), which gives shell=y, and
                // bob is appended, giving [alice(y), carol, bob]. Under Append the result is
                // [alice(y), bob, carol].
                result[existingIndex] = secondMergesIntoFirst
                    ? merge(result[existingIndex], item, options)!
                    : merge(item, result[existingIndex], options)!;
            }
            else
            {
                // An unmatched named element from second is indexed too, so a later element of
                // second with the same name merges into it.
                if (name is not null)
                    indexByName[name] = result.Count;
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Merges two <see cref="CloudConfig"/> instances using the specified cloud-init
    /// merge options (<c>merge_how</c>).
    /// </summary>
    public static CloudConfig Merge(CloudConfig left, CloudConfig right, CloudInitMergeOptions options)
    {
        // Only options is checked. Left and right have their properties read directly, so both
        // must be non-null.
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        // Builds a new config and takes nothing by reference except values chosen whole. Scalars
        // use right unless it is null. ManageEtcHosts and ResizeRootfs use right unless it reports
        // IsEmpty. WriteFiles, Runcmd, Mounts and FsSetup are concatenated as whole entries, with
        // no matching by path or device. YumRepos, DiskSetup and Reporting merge per key through
        // nested merge methods. SshKeys and Output use the shallow dictionary union, where a
        // shared key takes right's value outright.
        return new CloudConfig
        {
            // === Scalars ===
            Hostname = right.Hostname ?? left.Hostname,
            Fqdn = right.Fqdn ?? left.Fqdn,
            PreserveHostname = right.PreserveHostname ?? left.PreserveHostname,
            PreferFqdnOverHostname = right.PreferFqdnOverHostname ?? left.PreferFqdnOverHostname,

            // === Users and groups (match-and-merge by name) ===
            Users = MergeByName(left.Users, right.Users, e => e.Name, MergeUser, options),
            Groups = MergeByName(left.Groups, right.Groups, e => e.Name, MergeGroup, options),

            Chpasswd = MergeChpasswdConfig(left.Chpasswd, right.Chpasswd, options),
            Password = right.Password ?? left.Password,
            SshPwauth = right.SshPwauth ?? left.SshPwauth,
            SshAuthorizedKeys = Concat(left.SshAuthorizedKeys, right.SshAuthorizedKeys, options),
            Ssh = MergeSshConfig(left.Ssh, right.Ssh, options),

            // === List items ===
            WriteFiles = Concat(left.WriteFiles, right.WriteFiles, options),
            Runcmd = Concat(left.Runcmd, right.Runcmd, options),
            Growpart = MergeGrowpartConfig(left.Growpart, right.Growpart, options),

            // === NTP / Timezone / Locale ===
            Ntp = MergeNtpConfig(left.Ntp, right.Ntp, options),
            Timezone = right.Timezone ?? left.Timezone,
            Locale = right.Locale ?? left.Locale,
            Keyboard = MergeKeyboardConfig(left.Keyboard, right.Keyboard, options),

            // === License / EGS ===
            License = MergeLicenseConfig(left.License, right.License, options),
            Egs = MergeEgsConfig(left.Egs, right.Egs, options),

            // === Package management ===
            Apt = MergeAptConfig(left.Apt, right.Apt, options),
            AptPipelining = right.AptPipelining ?? left.AptPipelining,
            Packages = Concat(left.Packages, right.Packages, options),
            PackageUpdate = right.PackageUpdate ?? left.PackageUpdate,
            PackageUpgrade = right.PackageUpgrade ?? left.PackageUpgrade,
            PackageRebootIfRequired = right.PackageRebootIfRequired ?? left.PackageRebootIfRequired,
            Snap = MergeSnapConfig(left.Snap, right.Snap, options),
            YumRepos = MergeDict(left.YumRepos, right.YumRepos, MergeYumRepoConfig, options),
            YumRepoDir = right.YumRepoDir ?? left.YumRepoDir,

            DiskSetup = MergeDict(left.DiskSetup, right.DiskSetup, MergeDiskSetupEntry, options),
            FsSetup = Concat(left.FsSetup, right.FsSetup, options),
            Mounts = Concat(left.Mounts, right.Mounts, options),
            MountDefaultFields = Concat(left.MountDefaultFields, right.MountDefaultFields, options),
            Swap = MergeSwapConfig(left.Swap, right.Swap, options),

            // === Networking / DNS ===
            ManageEtcHosts = !right.ManageEtcHosts.IsEmpty ? right.ManageEtcHosts : left.ManageEtcHosts,
            ManageResolvConf = right.ManageResolvConf ?? left.ManageResolvConf,
            ResolvConf = MergeResolvConfConfig(left.ResolvConf, right.ResolvConf, options),

            // === Boot commands / shutdown ===
            Bootcmd = Concat(left.Bootcmd, right.Bootcmd, options),
            PowerState = MergePowerStateConfig(left.PowerState, right.PowerState, options),

            // === Callbacks / Phone home ===
            PhoneHome = MergePhoneHomeConfig(left.PhoneHome, right.PhoneHome, options),
            FinalMessage = right.FinalMessage ?? left.FinalMessage,

            // === CA certificates ===
            CaCerts = MergeCaCertsConfig(left.CaCerts, right.CaCerts, options),

            // === Root / Security ===
            DisableRoot = right.DisableRoot ?? left.DisableRoot,
            DisableRootOpts = right.DisableRootOpts ?? left.DisableRootOpts,
            Chef = MergeChefConfig(left.Chef, right.Chef, options),
            Ansible = MergeAnsibleConfig(left.Ansible, right.Ansible, options),
            Puppet = MergePuppetConfig(left.Puppet, right.Puppet, options),
            SaltMinion = MergeSaltMinionConfig(left.SaltMinion, right.SaltMinion, options),

            // === Cloud metadata ===
            DisableEc2Metadata = right.DisableEc2Metadata ?? left.DisableEc2Metadata,

            // === Miscellaneous ===
            Migrate = right.Migrate ?? left.Migrate,
            SshDeleteKeys = right.SshDeleteKeys ?? left.SshDeleteKeys,
            SshGenKeyTypes = Concat(left.SshGenKeyTypes, right.SshGenKeyTypes, options),
            SshImportId = Concat(left.SshImportId, right.SshImportId, options),
            SshKeys = MergeDict(left.SshKeys, right.SshKeys, options),
            SshPublishHostKeys = MergeSshPublishHostKeysConfig(
                left.SshPublishHostKeys, right.SshPublishHostKeys, options),
            ByobuByDefault = right.ByobuByDefault ?? left.ByobuByDefault,
            ResizeRootfs = !right.ResizeRootfs.IsEmpty ? right.ResizeRootfs : left.ResizeRootfs,
            LocaleConfigFile = right.LocaleConfigFile ?? left.LocaleConfigFile,
            RandomSeed = MergeRandomSeedConfig(left.RandomSeed, right.RandomSeed, options),
            Output = MergeDict(left.Output, right.Output, options),
            Reporting = MergeDict(left.Reporting, right.Reporting, MergeReportingHandlerConfig, options),
            UpdateEtcHosts = right.UpdateEtcHosts ?? left.UpdateEtcHosts,
            UpdateHostname = right.UpdateHostname ?? left.UpdateHostname,
        };
    }

    // === Object merge methods ===

    private static ChpasswdConfig? MergeChpasswdConfig(ChpasswdConfig? left, ChpasswdConfig? right, CloudInitMergeOptions options)
    {
        // The same fallback opens every nested merge below: a null side yields the other side's
        // object itself. A new object is built only when both are present.
        if (left is null) return right;
        if (right is null) return left;
        // Users are matched by name, so two entries for the same name become one. List is a single
        // value taken whole from right unless it is null, never concatenated.
        return new ChpasswdConfig
        {
            Expire = right.Expire ?? left.Expire,
            Users = MergeByName(left.Users, right.Users, e => e.Name, MergeChpasswdEntry, options),
            List = right.List ?? left.List,
        };
    }

    /// <summary>
    /// Same field rules as MergeChpasswdEntry, but it accepts null inputs and then returns the
    /// other side.
    /// </summary>
    private static ChpasswdListEntry? MergeChpasswdListEntry(ChpasswdListEntry? left, ChpasswdListEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        return new ChpasswdListEntry
        {
            Name = right.Name ?? left.Name,
            Password = right.Password ?? left.Password,
            Type = right.Type ?? left.Type,
        };
    }

    private static EgsConfig? MergeEgsConfig(EgsConfig? left, EgsConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Recurses into Settings and Update, each of which gets its own null fallback before its
        // fields are merged.
        return new EgsConfig
        {
            Settings = MergeEgsSettingsConfig(left.Settings, right.Settings, options),
            Update = MergeEgsUpdateConfig(left.Update, right.Update, options),
        };
    }

    private static EgsSettingsConfig? MergeEgsSettingsConfig(EgsSettingsConfig? left, EgsSettingsConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // All four settings are scalars, so a non-null right value replaces left's, including an
        // explicit false.
        return new EgsSettingsConfig
        {
            RemoteAccess = right.RemoteAccess ?? left.RemoteAccess,
            Provisioning = right.Provisioning ?? left.Provisioning,
            KvpAuth = right.KvpAuth ?? left.KvpAuth,
            PortForwarding = right.PortForwarding ?? left.PortForwarding,
        };
    }

    private static EgsUpdateConfig? MergeEgsUpdateConfig(EgsUpdateConfig? left, EgsUpdateConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Enabled, Version and Channel are each chosen independently. For example, a right that
        // sets only Channel keeps left's Enabled and Version.
        return new EgsUpdateConfig
        {
            Enabled = right.Enabled ?? left.Enabled,
            Version = right.Version ?? left.Version,
            Channel = right.Channel ?? left.Channel,
        };
    }

    private static GroupConfig? MergeGroupConfig(GroupConfig? left, GroupConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Mirrors MergeGroup but accepts null inputs. Members follow the current list action.
        return new GroupConfig
        {
            Name = right.Name ?? left.Name,
            Gid = right.Gid ?? left.Gid,
            Members = Concat(left.Members, right.Members, options),
        };
    }

    private static GrowpartConfig? MergeGrowpartConfig(GrowpartConfig? left, GrowpartConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Mode is a scalar, while Devices are combined by Concat. For example, with Append, left
        // [x] and right [y] give [x, y]; with Replace they give [y].
        return new GrowpartConfig
        {
            Mode = right.Mode ?? left.Mode,
            Devices = Concat(left.Devices, right.Devices, options),
        };
    }

    private static KeyboardConfig? MergeKeyboardConfig(KeyboardConfig? left, KeyboardConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Every field, Options included, is taken whole from right when non-null; nothing is
        // combined.
        return new KeyboardConfig
        {
            Layout = right.Layout ?? left.Layout,
            Model = right.Model ?? left.Model,
            Variant = right.Variant ?? left.Variant,
            Options = right.Options ?? left.Options,
        };
    }

    private static LicenseConfig? MergeLicenseConfig(LicenseConfig? left, LicenseConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // All seven fields are independent scalars, so a right config that sets only Activate
        // keeps every other value from left.
        return new LicenseConfig
        {
            ProductKey = right.ProductKey ?? left.ProductKey,
            Activate = right.Activate ?? left.Activate,
            KmsHost = right.KmsHost ?? left.KmsHost,
            SetAvma = right.SetAvma ?? left.SetAvma,
            SetKms = right.SetKms ?? left.SetKms,
            Rearm = right.Rearm ?? left.Rearm,
            Force = right.Force ?? left.Force,
        };
    }

    private static AnsibleConfig? MergeAnsibleConfig(AnsibleConfig? left, AnsibleConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // The four scalars use right-over-left. SetupController, Galaxy and Pull each recurse with
        // their own null fallback.
        return new AnsibleConfig
        {
            PackageName = right.PackageName ?? left.PackageName,
            InstallMethod = right.InstallMethod ?? left.InstallMethod,
            AnsibleConfigPath = right.AnsibleConfigPath ?? left.AnsibleConfigPath,
            RunUser = right.RunUser ?? left.RunUser,
            SetupController = MergeAnsibleSetupController(left.SetupController, right.SetupController, options),
            Galaxy = MergeAnsibleGalaxy(left.Galaxy, right.Galaxy, options),
            Pull = MergeAnsiblePull(left.Pull, right.Pull, options),
        };
    }

    private static AnsibleSetupController? MergeAnsibleSetupController(AnsibleSetupController? left, AnsibleSetupController? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Repositories and RunAnsible are concatenated as whole entries; entries with equal
        // content are not collapsed.
        return new AnsibleSetupController
        {
            Repositories = Concat(left.Repositories, right.Repositories, options),
            RunAnsible = Concat(left.RunAnsible, right.RunAnsible, options),
        };
    }

    private static AnsibleGalaxy? MergeAnsibleGalaxy(AnsibleGalaxy? left, AnsibleGalaxy? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Actions is the only field, so the result is left's and right's actions combined under
        // the current list action.
        return new AnsibleGalaxy
        {
            Actions = Concat(left.Actions, right.Actions, options),
        };
    }

    private static AnsiblePull? MergeAnsiblePull(AnsiblePull? left, AnsiblePull? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Every field, Tags included, is a scalar here and is taken whole from right when
        // non-null.
        return new AnsiblePull
        {
            Url = right.Url ?? left.Url,
            PlaybookName = right.PlaybookName ?? left.PlaybookName,
            AcceptHostKey = right.AcceptHostKey ?? left.AcceptHostKey,
            Clean = right.Clean ?? left.Clean,
            Full = right.Full ?? left.Full,
            ModulePath = right.ModulePath ?? left.ModulePath,
            PrivateKey = right.PrivateKey ?? left.PrivateKey,
            Purge = right.Purge ?? left.Purge,
            Sleep = right.Sleep ?? left.Sleep,
            Tags = right.Tags ?? left.Tags,
            TrackSubs = right.TrackSubs ?? left.TrackSubs,
            Checkout = right.Checkout ?? left.Checkout,
        };
    }

    private static AptConfig? MergeAptConfig(AptConfig? left, AptConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Primary and Security are concatenated rather than matched by architecture, so with
        // Append left's mirror entries come first. Sources merge per key through
        // MergeAptSourceEntry. SourcesList and Conf are taken whole.
        return new AptConfig
        {
            PreserveSourcesList = right.PreserveSourcesList ?? left.PreserveSourcesList,
            DisableSuites = Concat(left.DisableSuites, right.DisableSuites, options),
            Primary = Concat(left.Primary, right.Primary, options),
            Security = Concat(left.Security, right.Security, options),
            SourcesList = right.SourcesList ?? left.SourcesList,
            Sources = MergeDict(left.Sources, right.Sources, MergeAptSourceEntry, options),
            Conf = right.Conf ?? left.Conf,
            HttpProxy = right.HttpProxy ?? left.HttpProxy,
            HttpsProxy = right.HttpsProxy ?? left.HttpsProxy,
            FtpProxy = right.FtpProxy ?? left.FtpProxy,
            Proxy = right.Proxy ?? left.Proxy,
            AddAptRepoMatch = right.AddAptRepoMatch ?? left.AddAptRepoMatch,
        };
    }

    private static AptMirrorEntry? MergeAptMirrorEntry(AptMirrorEntry? left, AptMirrorEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Arches and Search are concatenated, and the remaining fields use right unless null.
        return new AptMirrorEntry
        {
            Arches = Concat(left.Arches, right.Arches, options),
            Uri = right.Uri ?? left.Uri,
            Search = Concat(left.Search, right.Search, options),
            SearchDns = right.SearchDns ?? left.SearchDns,
            Keyid = right.Keyid ?? left.Keyid,
            Key = right.Key ?? left.Key,
            Prepend = right.Prepend ?? left.Prepend,
        };
    }

    private static AptSourceEntry? MergeAptSourceEntry(AptSourceEntry? left, AptSourceEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Used as the per-key merge for apt Sources, so a right entry that sets only Key keeps
        // left's Source and Filename.
        return new AptSourceEntry
        {
            Source = right.Source ?? left.Source,
            Keyid = right.Keyid ?? left.Keyid,
            Keyserver = right.Keyserver ?? left.Keyserver,
            Key = right.Key ?? left.Key,
            Filename = right.Filename ?? left.Filename,
            Append = right.Append ?? left.Append,
        };
    }

    private static CaCertsConfig? MergeCaCertsConfig(CaCertsConfig? left, CaCertsConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Trusted certificates are concatenated. For example, under NoReplace a left with any
        // certificates keeps only its own.
        return new CaCertsConfig
        {
            RemoveDefaults = right.RemoveDefaults ?? left.RemoveDefaults,
            RemoveDefaultsLegacy = right.RemoveDefaultsLegacy ?? left.RemoveDefaultsLegacy,
            Trusted = Concat(left.Trusted, right.Trusted, options),
        };
    }

    private static ChefConfig? MergeChefConfig(ChefConfig? left, ChefConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // RunList is concatenated. InitialAttributes uses the shallow dictionary union, so a key
        // present on both sides takes right's whole value with no deeper merge.
        return new ChefConfig
        {
            Directories = Concat(left.Directories, right.Directories, options),
            ValidationCert = right.ValidationCert ?? left.ValidationCert,
            ValidationKey = right.ValidationKey ?? left.ValidationKey,
            ValidationName = right.ValidationName ?? left.ValidationName,
            ServerUrl = right.ServerUrl ?? left.ServerUrl,
            NodeName = right.NodeName ?? left.NodeName,
            Environment = right.Environment ?? left.Environment,
            LogLevel = right.LogLevel ?? left.LogLevel,
            LogLocation = right.LogLocation ?? left.LogLocation,
            PidFile = right.PidFile ?? left.PidFile,
            SslVerifyMode = right.SslVerifyMode ?? left.SslVerifyMode,
            ForceInstall = right.ForceInstall ?? left.ForceInstall,
            OmnibusUrl = right.OmnibusUrl ?? left.OmnibusUrl,
            OmnibusUrlRetries = right.OmnibusUrlRetries ?? left.OmnibusUrlRetries,
            OmnibusVersion = right.OmnibusVersion ?? left.OmnibusVersion,
            InstallType = right.InstallType ?? left.InstallType,
            RunList = Concat(left.RunList, right.RunList, options),
            InitialAttributes = MergeDict(left.InitialAttributes, right.InitialAttributes, options),
            Exec = right.Exec ?? left.Exec,
            ChefLicense = right.ChefLicense ?? left.ChefLicense,
            EncryptedDataBagSecret = right.EncryptedDataBagSecret ?? left.EncryptedDataBagSecret,
            ShowTime = right.ShowTime ?? left.ShowTime,
        };
    }

    private static DiskSetupEntry? MergeDiskSetupEntry(DiskSetupEntry? left, DiskSetupEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Used as the per-key merge for DiskSetup. Layout is taken whole from right when non-null.
        return new DiskSetupEntry
        {
            TableType = right.TableType ?? left.TableType,
            Layout = right.Layout ?? left.Layout,
            Overwrite = right.Overwrite ?? left.Overwrite,
        };
    }

    private static FsSetupEntry? MergeFsSetupEntry(FsSetupEntry? left, FsSetupEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // ExtraOpts is concatenated, and every other field uses right unless null.
        return new FsSetupEntry
        {
            Label = right.Label ?? left.Label,
            Filesystem = right.Filesystem ?? left.Filesystem,
            Device = right.Device ?? left.Device,
            Partition = right.Partition ?? left.Partition,
            Overwrite = right.Overwrite ?? left.Overwrite,
            ReplaceFs = right.ReplaceFs ?? left.ReplaceFs,
            ExtraOpts = Concat(left.ExtraOpts, right.ExtraOpts, options),
        };
    }

    private static PhoneHomeConfig? MergePhoneHomeConfig(PhoneHomeConfig? left, PhoneHomeConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Post is concatenated, while Url and Tries are scalars.
        return new PhoneHomeConfig
        {
            Url = right.Url ?? left.Url,
            Post = Concat(left.Post, right.Post, options),
            Tries = right.Tries ?? left.Tries,
        };
    }

    private static PuppetConfig? MergePuppetConfig(PuppetConfig? left, PuppetConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // ExecArgs is concatenated. Conf and CsrAttributes use the shallow dictionary union, where
        // right's value wins on a shared key.
        return new PuppetConfig
        {
            Install = right.Install ?? left.Install,
            Version = right.Version ?? left.Version,
            InstallType = right.InstallType ?? left.InstallType,
            Collection = right.Collection ?? left.Collection,
            AioInstallUrl = right.AioInstallUrl ?? left.AioInstallUrl,
            Cleanup = right.Cleanup ?? left.Cleanup,
            PackageName = right.PackageName ?? left.PackageName,
            Exec = right.Exec ?? left.Exec,
            ExecArgs = Concat(left.ExecArgs, right.ExecArgs, options),
            StartService = right.StartService ?? left.StartService,
            Conf = MergeDict(left.Conf, right.Conf, options),
            CsrAttributes = MergeDict(left.CsrAttributes, right.CsrAttributes, options),
        };
    }

    private static RandomSeedConfig? MergeRandomSeedConfig(RandomSeedConfig? left, RandomSeedConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Data is chosen whole. Command is concatenated, so under Append the result holds left's
        // elements followed by right's.
        return new RandomSeedConfig
        {
            File = right.File ?? left.File,
            Data = right.Data ?? left.Data,
            Encoding = right.Encoding ?? left.Encoding,
            Command = Concat(left.Command, right.Command, options),
            CommandRequired = right.CommandRequired ?? left.CommandRequired,
        };
    }

    private static ReportingHandlerConfig? MergeReportingHandlerConfig(ReportingHandlerConfig? left, ReportingHandlerConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Used as the per-key merge for Reporting. Headers uses the shallow union, and every other
        // field is a scalar.
        return new ReportingHandlerConfig
        {
            Type = right.Type ?? left.Type,
            Timeout = right.Timeout ?? left.Timeout,
            Retries = right.Retries ?? left.Retries,
            Endpoint = right.Endpoint ?? left.Endpoint,
            ConsumerKey = right.ConsumerKey ?? left.ConsumerKey,
            TokenKey = right.TokenKey ?? left.TokenKey,
            ConsumerSecret = right.ConsumerSecret ?? left.ConsumerSecret,
            TokenSecret = right.TokenSecret ?? left.TokenSecret,
            Level = right.Level ?? left.Level,
            Headers = MergeDict(left.Headers, right.Headers, options),
        };
    }

    private static ResolvConfConfig? MergeResolvConfConfig(ResolvConfConfig? left, ResolvConfConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Nameservers, Searchdomains and Sortlist are concatenated. Options uses the shallow
        // dictionary union.
        return new ResolvConfConfig
        {
            Nameservers = Concat(left.Nameservers, right.Nameservers, options),
            Searchdomains = Concat(left.Searchdomains, right.Searchdomains, options),
            Domain = right.Domain ?? left.Domain,
            Sortlist = Concat(left.Sortlist, right.Sortlist, options),
            Options = MergeDict(left.Options, right.Options, options),
        };
    }

    private static SaltMinionConfig? MergeSaltMinionConfig(SaltMinionConfig? left, SaltMinionConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Conf and Grains use the shallow dictionary union, and the remaining fields are scalars.
        return new SaltMinionConfig
        {
            PkgName = right.PkgName ?? left.PkgName,
            ServiceName = right.ServiceName ?? left.ServiceName,
            ConfigDir = right.ConfigDir ?? left.ConfigDir,
            Conf = MergeDict(left.Conf, right.Conf, options),
            Grains = MergeDict(left.Grains, right.Grains, options),
            PublicKey = right.PublicKey ?? left.PublicKey,
            PrivateKey = right.PrivateKey ?? left.PrivateKey,
        };
    }

    private static SnapConfig? MergeSnapConfig(SnapConfig? left, SnapConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Both Commands and Assertions are concatenated under the current list action.
        return new SnapConfig
        {
            Commands = Concat(left.Commands, right.Commands, options),
            Assertions = Concat(left.Assertions, right.Assertions, options),
        };
    }

    private static SshPublishHostKeysConfig? MergeSshPublishHostKeysConfig(SshPublishHostKeysConfig? left, SshPublishHostKeysConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Blacklist is concatenated, and Enabled is a scalar.
        return new SshPublishHostKeysConfig
        {
            Enabled = right.Enabled ?? left.Enabled,
            Blacklist = Concat(left.Blacklist, right.Blacklist, options),
        };
    }

    private static SwapConfig? MergeSwapConfig(SwapConfig? left, SwapConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Filename, Size and Maxsize are independent scalars.
        return new SwapConfig
        {
            Filename = right.Filename ?? left.Filename,
            Size = right.Size ?? left.Size,
            Maxsize = right.Maxsize ?? left.Maxsize,
        };
    }

    private static YumRepoConfig? MergeYumRepoConfig(YumRepoConfig? left, YumRepoConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Used as the per-key merge for YumRepos. Every field is scalar, so a right repo that sets
        // only Enabled keeps left's Baseurl and other fields.
        return new YumRepoConfig
        {
            Baseurl = right.Baseurl ?? left.Baseurl,
            Enabled = right.Enabled ?? left.Enabled,
            Name = right.Name ?? left.Name,
            Gpgkey = right.Gpgkey ?? left.Gpgkey,
            Gpgcheck = right.Gpgcheck ?? left.Gpgcheck,
            MetadataExpire = right.MetadataExpire ?? left.MetadataExpire,
            SkipIfUnavailable = right.SkipIfUnavailable ?? left.SkipIfUnavailable,
            Priority = right.Priority ?? left.Priority,
            Mirrorlist = right.Mirrorlist ?? left.Mirrorlist,
        };
    }

    private static NtpConfig? MergeNtpConfig(NtpConfig? left, NtpConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Servers and Pools are concatenated. For example, under NoReplace a left with any servers
        // keeps only its own servers.
        return new NtpConfig
        {
            Enabled = right.Enabled ?? left.Enabled,
            Servers = Concat(left.Servers, right.Servers, options),
            Pools = Concat(left.Pools, right.Pools, options),
            RealTimeClockUtc = right.RealTimeClockUtc ?? left.RealTimeClockUtc,
        };
    }

    private static PowerStateConfig? MergePowerStateConfig(PowerStateConfig? left, PowerStateConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Condition is taken from right unless it reports IsEmpty; the other fields fall back only
        // on null.
        return new PowerStateConfig
        {
            Mode = right.Mode ?? left.Mode,
            Delay = right.Delay ?? left.Delay,
            Message = right.Message ?? left.Message,
            Timeout = right.Timeout ?? left.Timeout,
            Condition = !right.Condition.IsEmpty ? right.Condition : left.Condition,
        };
    }

    private static RuncmdEntry? MergeRuncmdEntry(RuncmdEntry? left, RuncmdEntry? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // IsShellCommand is copied from right with no fallback. Command uses right unless it is
        // null, and Argv is concatenated.
        return new RuncmdEntry
        {
            IsShellCommand = right.IsShellCommand,
            Command = right.Command ?? left.Command,
            Argv = Concat(left.Argv, right.Argv, options),
        };
    }

    private static SshConfig? MergeSshConfig(SshConfig? left, SshConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Both fields are scalars with right-over-left fallback.
        return new SshConfig
        {
            EmitKeysToConsole = right.EmitKeysToConsole ?? left.EmitKeysToConsole,
            InstallOpenssh = right.InstallOpenssh ?? left.InstallOpenssh,
        };
    }

    private static UserConfig? MergeUserConfig(UserConfig? left, UserConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Same field rules as MergeUser, with the added null fallback on either input.
        return new UserConfig
        {
            Name = right.Name ?? left.Name,
            Passwd = right.Passwd ?? left.Passwd,
            PlainTextPasswd = right.PlainTextPasswd ?? left.PlainTextPasswd,
            HashedPasswd = right.HashedPasswd ?? left.HashedPasswd,
            LockPasswd = right.LockPasswd ?? left.LockPasswd,
            Groups = Concat(left.Groups, right.Groups, options),
            SshAuthorizedKeys = Concat(left.SshAuthorizedKeys, right.SshAuthorizedKeys, options),
            Inactive = right.Inactive ?? left.Inactive,
            Shell = right.Shell ?? left.Shell,
            HomeDir = right.HomeDir ?? left.HomeDir,
            PrimaryGroup = right.PrimaryGroup ?? left.PrimaryGroup,
            Sudo = Concat(left.Sudo, right.Sudo, options),
            System = right.System ?? left.System,
            Gecos = right.Gecos ?? left.Gecos,
            SshImportId = Concat(left.SshImportId, right.SshImportId, options),
            SshRedirectUser = right.SshRedirectUser ?? left.SshRedirectUser,
            Expiredate = right.Expiredate ?? left.Expiredate,
            NoCreateHome = right.NoCreateHome ?? left.NoCreateHome,
            NoUserGroup = right.NoUserGroup ?? left.NoUserGroup,
            NoLogInit = right.NoLogInit ?? left.NoLogInit,
            SelinuxUser = right.SelinuxUser ?? left.SelinuxUser,
            Uid = right.Uid ?? left.Uid,
            Snapuser = right.Snapuser ?? left.Snapuser,
        };
    }

    private static WriteFileConfig? MergeWriteFileConfig(WriteFileConfig? left, WriteFileConfig? right, CloudInitMergeOptions options)
    {
        if (left is null) return right;
        if (right is null) return left;
        // Every field, Content included, is taken whole from right when non-null; Content is never
        // appended.
        return new WriteFileConfig
        {
            Path = right.Path ?? left.Path,
            Content = right.Content ?? left.Content,
            Owner = right.Owner ?? left.Owner,
            Permissions = right.Permissions ?? left.Permissions,
            Append = right.Append ?? left.Append,
            Defer = right.Defer ?? left.Defer,
            Encoding = right.Encoding ?? left.Encoding,
        };
    }
}
