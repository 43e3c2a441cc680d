/*
 * Builds the list of configurations and credential-backed clients the app can act as, keeps the
 * selected client, and resolves credentials for it. RefreshClients uses cached system info to
 * decide which configurations are offered, picks a preferred configuration or stores a fallback in
 * settings, then reads clients from the default, local and zero stores. It restores the saved
 * selection or falls back to GetPreferredClient, and publishes both results into two atoms.
 * Initialize must run before settings changes trigger refreshes, and until a refresh completes the
 * lists are empty and the current client is null. A change of current client is announced through
 * the messenger.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.IdentityModel;
using Pelsara.IdentityModel.Clients;
using LanguageExt;
using Microsoft.Extensions.Logging;
using static LanguageExt.Prelude;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

public class PelsaraConfigurationReaderService : IHasInitialize, IPelsaraConfigurationReaderService
{
    private readonly UserInfo _userInfo;
    private readonly ISettings _settings;
    private readonly IMessenger _messenger;
    private readonly ILogger _logger;
    private readonly IEnvironment _environment;
    private readonly ISystemInfoService _systemInfoService;
    /// <summary>
    /// Holds the client list and the selection together, so one Swap replaces both and readers
    /// never see a selection from one refresh paired with a list from another.
    /// </summary>
    private readonly Atom<ClientData> _clients;
    private readonly Atom<ConfigurationData> _configurations;

    /// <summary>
    /// GetAvatarColor indexes this by hash modulo its length, so adding or removing an entry
    /// changes the color of existing accounts.
    /// </summary>
    private static readonly string[] AvatarPalette =
    [
        "#0F6CBD", "#107C10", "#8764B8", "#CA5010", "#C239B3",
        "#008272", "#5C2D91", "#A4262C", "#038387", "#8E562E"
    ];

    /// <summary>
    /// Unknown names pass through unchanged, so a configuration "custom" is shown as "custom".
    /// </summary>
    private static string GetConfigurationDisplayName(string configuration)
    {
        return configuration switch
        {
            "default" => "Default",
            "zero" => "pelsara-zero",
            "local" => "local",
            _ => configuration
        };
    }

    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "?";

        // For example, "build-agent" gives "BA", a single part "ci" gives "CI", and "x" gives "X".
        // A name made only of separators, such as "--", leaves zero parts and yields "?".
        var parts = name.Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length switch
        {
            0 => "?",
            1 => parts[0].Length >= 2 ? parts[0][..2] : parts[0],
            _ => $"{parts[0][0]}{parts[1][0]}"
        };

        return initials.ToUpperInvariant();
    }

    // Deterministic per-avatar color so each account keeps the same colored chip
    private static string GetAvatarColor(string key)
    {
        unchecked
        {
            // FNV-1a hash, stable across runs (unlike string.GetHashCode on .NET Core)
            uint hash = 2166136261;
            // A null key is treated as empty, so it gets a fixed color instead of throwing.
            var value = key ?? string.Empty;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // Each UTF-16 char is XORed in whole, and the multiplication wraps modulo 2^32
                // inside the unchecked block.
                hash = (hash ^ c) * 16777619;
            }

            // The length is cast to uint so the modulo stays unsigned and the index is always 0 to
            // 9.
            return AvatarPalette[(int)(hash % (uint)AvatarPalette.Length)];
        }
    }

    public PelsaraConfigurationReaderService(
        UserInfo userInfo,
        ISettings settings,
        IMessenger messenger,
        ILogger log,
        IEnvironment environment, 
        ISystemInfoService systemInfoService)
    {
        _userInfo = userInfo;
        _settings = settings;
        _messenger = messenger;
        _logger = log;
        _environment = environment;
        _systemInfoService = systemInfoService;
        // Both atoms start empty with no selection until the first RefreshClients.
        _clients = Prelude.Atom(new ClientData([], None));
        _configurations = Prelude.Atom(new ConfigurationData([], None));
    }

    /// <summary>
    /// MatchUnsafe is used because the None branch returns null.
    /// </summary>
    public PelsaraData.ClientWithConfiguration? CurrentClient =>
        _clients.Value.CurrentClient.MatchUnsafe(x => x, () => null);

    public IEnumerable<PelsaraData.ClientWithConfiguration> Clients => _clients.Value.Clients;
    public IEnumerable<PelsaraData.AvailableConfiguration> Configurations => _configurations.Value.Configurations;

    public PelsaraData.AvailableConfiguration? PreferredConfiguration =>
        _configurations.Value.PreferredConfiguration.MatchUnsafe(x => x, () => null);


    public void Initialize()
    {

        // The handler runs the async RefreshClients from an event. Its errors inside the try are
        // reported there; failures before the try, such as the system info lookup, are reported
        // here the same way.
        _settings.PropertyChanged += async (sender, args) =>
        {
            // Only these two settings trigger a refresh. SetCurrentClient and RefreshClients
            // itself write them, so a refresh follows whenever the settings object raises
            // PropertyChanged on those writes.
            if (args.PropertyName is nameof(_settings.PreferredPelsaraConfigurationName) or nameof(_settings.PelsaraClientId))
                try { await RefreshClients(CancellationToken.None); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read clients");
                    _messenger.Send(new ApplicationError(ex, "catlets"));
                }
        };
    }

    public async ValueTask RefreshClients(CancellationToken cancellationToken)
    {
        var availableConfigurations = new List<PelsaraData.AvailableConfiguration>();
        PelsaraData.AvailableConfiguration? preferredConfiguration = null;

        // This await sits outside the try below, so for direct callers a failed system info lookup
        // propagates instead of being logged.
        var systemInfo = await _systemInfoService.GetCachedSystemInfo(cancellationToken);

        availableConfigurations.Add(new PelsaraData.AvailableConfiguration
        {
            Name = "default",
            DisplayName = GetConfigurationDisplayName("default")
        });

        // "zero" is offered only when that app is installed. "local" is never offered as a
        // configuration, although its clients are still read below.
        if (systemInfo.InstalledApps.Contains("pelsara-zero"))
            availableConfigurations.Add(new PelsaraData.AvailableConfiguration
            {
                Name = "zero",
                DisplayName = GetConfigurationDisplayName("zero")
            });

        if (!string.IsNullOrWhiteSpace(_settings.PreferredPelsaraConfigurationName))
            preferredConfiguration = availableConfigurations.FirstOrDefault(x =>
                x.Name == _settings.PreferredPelsaraConfigurationName);

        // A stored name that is no longer offered, such as "zero" after uninstalling, also lands
        // here, so the setting is overwritten with "default" and saved.
        if (preferredConfiguration == null)
        {
            preferredConfiguration = availableConfigurations[0];
            _settings.PreferredPelsaraConfigurationName = preferredConfiguration.Name;
            _settings.Save();
        }

        // Published before clients are read because GetPreferredClient reads
        // PreferredConfiguration and must see this refresh's choice.
        _configurations.Swap(a => a with
        {
            Configurations = availableConfigurations.ToArr(),
            PreferredConfiguration = preferredConfiguration
        });

        var allClients = new List<PelsaraData.ClientWithConfiguration>();
        try
        {
            // The order here (default, local, zero) is the list order and decides which entry
            // FirstOrDefault finds when matches repeat.
            allClients.AddRange(GetClientsOfConfiguration("default"));
            allClients.AddRange(GetClientsOfConfiguration("local"));
            allClients.AddRange(GetClientsOfConfiguration("zero"));

            // This line assumes PelsaraClientId is not null. SetCurrentClient stores "" for no
            // client.
            var settingsParts = _settings.PelsaraClientId.Split(";");


            // For example, "zero;abc" gives a candidate with configuration zero and id abc. ""
            // splits into one part and gives None, as does an id containing ';'.
            Option<PelsaraData.ClientWithConfiguration> currentClient = settingsParts.Length == 2
                ? new PelsaraData.ClientWithConfiguration
                {
                    Configuration = settingsParts[0],
                    Id = settingsParts[1],
                    IsSystemClient = false
                }
                : None;


            // The candidate sets only Configuration, Id and IsSystemClient, so finding it depends
            // on how ClientWithConfiguration.Equals compares. When it is found, the full list
            // entry replaces it. If the saved client is gone or none is saved, GetPreferredClient
            // decides, and a null there becomes None.
            Option<PelsaraData.ClientWithConfiguration> finalClient = currentClient
                .Match(candidate =>
                        Optional(allClients.FirstOrDefault(c => c.Equals(candidate)) 
                        ?? GetPreferredClient(allClients)), // keep selection if still present
                    Optional(GetPreferredClient(allClients)));

            // Captured before the swap so the old and new selection can be compared.
            var oldClient = this.CurrentClient;
            _clients.Swap(a => a with { Clients = allClients.ToArr(), CurrentClient = finalClient });

            var newClient = finalClient.MatchUnsafe(x => x, () => null);
            // The static Equals handles either side being null.
            if (!Equals(oldClient, newClient))
            {
                _messenger.Send(new CurrentPelsaraClientChanged(oldClient, newClient));
            }

        }
        catch (Exception ex)
        {
            // Failures are not rethrown. By this point the configurations atom is already updated,
            // but the clients atom keeps its previous list and selection.
            _logger.LogError(ex, "Failed to read clients");
            _messenger.Send(new ApplicationError(ex, "catlets"));
        }
    }

    /// <summary>
    /// Order of preference: the default client of the preferred configuration when exactly one
    /// exists, then the first local system client, then the first zero system client, otherwise
    /// null. Two defaults in one configuration skip the first rule.
    /// </summary>
    private PelsaraData.ClientWithConfiguration? GetPreferredClient(IEnumerable<PelsaraData.ClientWithConfiguration> allClients)
    {
        // prefer the default client of the preferred config, e.g. the default client of local pelsara
        var defaultClientOfPreferredConfig = allClients.Where(x => x.IsDefault && x.Configuration == PreferredConfiguration?.Name).ToArray();
        if (defaultClientOfPreferredConfig.Length == 1) return defaultClientOfPreferredConfig[0];

        //preferece the system client, e.g. the pelsara-zero- or local system client
        var clients = allClients.ToArray();

        var localSystemClient = clients.Where(x => x is { IsSystemClient: true, Configuration: "local" }).ToArray();
        if (localSystemClient.Length  >= 1) 
            return localSystemClient[0];

        var zeroSystemClient = clients.Where(x => x is { IsSystemClient: true, Configuration: "zero" }).ToArray();

        return zeroSystemClient.Length < 1 ? null : zeroSystemClient[0];

    }

    private IEnumerable<PelsaraData.ClientWithConfiguration> GetClientsOfConfiguration(string configuration)
    {
        var reader = new ConfigStoresReader(_environment, configuration);
        var lookUp = new ClientCredentialsLookup(_environment);
        var clients = new List<PelsaraData.ClientWithConfiguration>();

        var pelsaraClients = reader.GetClients().ToArray();
        var defaultClient = reader.GetDefaultClient();
        // Only zero and local can have a system client, and it is looked up only for admin users.
        var isLocalClient = configuration is "zero" or "local";

        // For system clients, only definitely admins have access
        if (isLocalClient && _userInfo.IsAdmin)
            try
            {
                var systemClient = lookUp.GetSystemClientCredentials(configuration);
                if (systemClient != null)
                    clients.Add(new PelsaraData.ClientWithConfiguration
                    {
                        Configuration = configuration,
                        Id = systemClient.Id,
                        Name = $"system-client ({configuration})",
                        ConfigurationDisplayName = GetConfigurationDisplayName(configuration),
                        Initials = GetInitials("system-client"),
                        AvatarColor = GetAvatarColor(systemClient.Id),
                        IsSystemClient = true,
                        IsDefault = false
                    });
            }
            catch (Exception ex)
            {
                // A system client that cannot be read is left out, and the normal clients are
                // still listed.
                _logger.LogDebug(ex, "Failed to read system client credentials for configuration {configuration}",
                    configuration);
                // Ignore errors when reading system client credentials
            }


        // Clients without credentials are skipped. An exception for one client is logged at debug
        // level and skipped, so it does not drop the others.
        foreach (var client in pelsaraClients)
            try
            {
                var creds = lookUp.GetCredentialsByClientId(client.Id, configuration);
                if (creds == null)
                    continue;

                var name = client.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // An id "1234567890ab" becomes "Id: 12345678...". Ids of 8 chars or fewer are
                    // kept whole but still get "...".
                    var rawIdName = client.Id.Length <= 8 ? client.Id : client.Id.Substring(0, 8);
                    name = $"Id: {rawIdName}...";
                }

                // The display name carries the configuration, while initials come from the bare
                // name so the suffix does not affect them.
                var fullName = $"{name} ({configuration})";
                clients.Add(new PelsaraData.ClientWithConfiguration
                {
                    Configuration = configuration,
                    Id = client.Id,
                    Name = fullName,
                    ConfigurationDisplayName = GetConfigurationDisplayName(configuration),
                    Initials = GetInitials(name),
                    AvatarColor = GetAvatarColor(client.Id),
                    IsSystemClient = false,
                    IsDefault = defaultClient?.Id == client.Id
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read client credentials for client {client}", [client.Id]);
                // Ignore errors when reading client credentials
            
            }

        return clients;
    }

    public void SetCurrentClient(PelsaraData.ClientWithConfiguration? client)
    {
        // Stored as "configuration;id", the format RefreshClients splits on ';'. Null stores "",
        // which restores no selection.
        _settings.PelsaraClientId = client != null ? $"{client.Configuration};{client.Id}" : "";
        _settings.Save();
    }

    public ClientCredentials? GetCurrentCredentials()
    {
        // CurrentClient reads shared state each time it is accessed, so a refresh running in
        // between can change it; it is read once here.
        var currentClient = CurrentClient;
        if (currentClient is null) return null;

        // lookup current client
        var lookUp = new ClientCredentialsLookup(_environment);
        if (currentClient.IsSystemClient)
        {
            return lookUp.GetSystemClientCredentials(currentClient.Configuration);
        }

        return lookUp.GetCredentialsByClientId(currentClient.Id, currentClient.Configuration);
    }

    public ClientCredentials? GetCredentialsByClientId(string clientId)
    {
        // Matches on id alone, so an id present in several configurations resolves to the first in
        // default, local, zero order.
        var client = Clients.FirstOrDefault(c => c.Id == clientId);
        if (client is null) return null;

        // lookup current client
        var lookUp = new ClientCredentialsLookup(_environment);
        if (client.IsSystemClient)
        {
            return lookUp.GetSystemClientCredentials(client.Configuration);
        }

        return lookUp.GetCredentialsByClientId(client.Id, client.Configuration);
    }

    public ClientCredentials? GetCredentialsByConnectionKey(string connectionKey)
    {
        // An unparsable key yields null instead of throwing.
        if (!ConnectionScope.TryParse(connectionKey, out var configuration, out var clientId))
            return null;

        // The same client id can exist under several configurations — match the
        // configuration as well, then dispatch on whether it is a system client.
        var client = Clients.FirstOrDefault(c => c.Configuration == configuration && c.Id == clientId);
        if (client is null) return null;

        var lookUp = new ClientCredentialsLookup(_environment);
        if (client.IsSystemClient)
        {
            return lookUp.GetSystemClientCredentials(client.Configuration);
        }

        return lookUp.GetCredentialsByClientId(client.Id, client.Configuration);
    }

    /// <summary>
    /// Records let the atoms be updated with with-expressions inside Swap.
    /// </summary>
    private record ClientData(Arr<PelsaraData.ClientWithConfiguration> Clients, Option<PelsaraData.ClientWithConfiguration> CurrentClient);

    private record ConfigurationData(Arr<PelsaraData.AvailableConfiguration> Configurations, Option<PelsaraData.AvailableConfiguration> PreferredConfiguration);
}
