/*
 * Serves the settings page: GetViewData assembles connections, the network providers flag, account
 * status and the analytics opt-out into one record, and HandleCommand routes string commands from
 * the page. Account commands go to AccountCommandHandler first, and the rest map to connection
 * operations or child navigation. Connection commands carry "configuration;clientId" text that
 * TryParseConnection splits. Removal takes two steps: RequestRemoveConfirmation stores the pending
 * data and dialog content, and the RemoveConnectionConfirmedMessage receiver consumes and clears
 * them before calling RemoveAsync. Each successful change, and each change of the current client,
 * sends a PageStateChanged message.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels.Account;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Settings page view model: lists connections, sets or clears the default, removes connections
/// after a confirmation dialog and gates the network providers entry on the installed pelsara-zero
/// version.
/// </summary>
public class SettingsViewModel(
    IMessenger messenger,
    ILogger log,
    IPelsaraConfigurationReaderService configurationReader,
    IConnectionManagementService connectionManagementService,
    IProductInfoService productInfoService,
    IViewModelFactory vmFactory,
    IAccountService accountService,
    ISettings settings)
    : PageViewModel(messenger, log),
        IRecipient<CurrentPelsaraClientChanged>,
        IRecipient<RemoveConnectionConfirmedMessage>
{
    /// <summary>
    /// The JsonPropertyName attributes give each field a snake_case name when System.Text.Json
    /// serializes the record.
    /// </summary>
    public record SettingsViewData(
        [property: JsonPropertyName("connections")]
        ClientWithConfiguration[] Connections,
        [property: JsonPropertyName("network_providers_supported")]
        bool NetworkProvidersSupported,
        [property: JsonPropertyName("account_signed_in")]
        bool AccountSignedIn,
        [property: JsonPropertyName("account_signing_in")]
        bool AccountSigningIn,
        [property: JsonPropertyName("account_display_name")]
        string? AccountDisplayName,
        [property: JsonPropertyName("account_email")]
        string? AccountEmail,
        [property: JsonPropertyName("analytics_opt_out")]
        bool AnalyticsOptOut);

    /// <summary>
    /// Installed pelsara-zero versions below this hide network provider settings.
    /// </summary>
    private static readonly Version NetworkProvidersMinVersion = new(0, 5, 0);

    /// <summary>
    /// Pending removal state exists only between the confirmation request and its answer; a second
    /// request before the answer overwrites the first.
    /// </summary>
    private RemoveConnectionContent? _pendingRemoveContent;
    private string? _pendingRemoveData;
    /// <summary>
    /// Starts as true, so the entry stays available until the version check finds an older install.
    /// </summary>
    private bool _networkProvidersSupported = true;

    public override string PageName => "settings";

    protected override void OnActivated()
    {
        base.OnActivated();
        // Runs without being awaited; the method catches its own exceptions, so activation never
        // fails on the version lookup.
        _ = CheckNetworkProvidersSupportAsync();
    }

    private async Task CheckNetworkProvidersSupportAsync()
    {
        try
        {
            var states = await productInfoService.GetCachedInstallState(CancellationToken);
            // FirstOrDefault yields null when pelsara-zero is not listed, which leaves installed
            // null and counts as supported.
            var installed = states.FirstOrDefault(p => p.Name == "pelsara-zero")?.InstalledVersion;
            var supported = IsNetworkProvidersSupported(installed);
            // PageStateChanged is sent only when the flag actually flips, not on every activation.
            if (supported == _networkProvidersSupported)
                return;

            _networkProvidersSupported = supported;
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            // On failure the previous flag value is kept.
            Logger.LogDebug(ex, "Could not determine the pelsara-zero version for the network providers gate");
        }
    }

    /// <summary>
    /// Examples: null or blank gives true, "beta" fails to parse and gives true, "0.4.9" gives
    /// false, and "0.5.0" or "1.2" gives true.
    /// </summary>
    private static bool IsNetworkProvidersSupported(string? installedVersion) =>
        string.IsNullOrWhiteSpace(installedVersion)
        || !Version.TryParse(installedVersion, out var version)
        || version >= NetworkProvidersMinVersion;

    /// <summary>
    /// Only these two child page names are built through the factory; any other name falls through
    /// to the base class.
    /// </summary>
    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        return page switch
        {
            "new-connection" => vmFactory.CreateViewModel<NewConnectionViewModel>(),
            "network-providers" => vmFactory.CreateViewModel<Settings.NetworkProvidersViewModel>(),
            _ => base.CreateChildView(page, state)
        };
    }

    public override object GetViewData()
    {
        return new SettingsViewData(
            configurationReader.Clients.ToArray(),
            _networkProvidersSupported,
            accountService.Status == AccountStatus.SignedIn,
            accountService.Status == AccountStatus.SigningIn,
            accountService.Account?.DisplayName,
            accountService.Account?.Email,
            settings.AnalyticsOptOut);
    }

    public override void HandleCommand(string command, string? data)
    {
        // When the account handler accepts the command, the switch below is skipped entirely.
        if (AccountCommandHandler.TryHandle(command, data, accountService, settings, Messenger, OnError, CancellationToken))
            return;

        switch (command)
        {
            case "refresh":
                // These tasks are discarded; each one catches its own exceptions and passes them
                // to OnError.
                _ = RefreshAsync();
                break;
            case "set_default_connection":
                _ = SetDefaultAsync(data);
                break;
            case "clear_default_connection":
                // Unlike the other connection commands, this one takes only the configuration
                // name, not a "configuration;clientId" pair.
                _ = ClearDefaultAsync(data);
                break;
            case "remove_connection":
                // Removal is never run directly from the command; it waits for the dialog answer.
                RequestRemoveConfirmation(data);
                break;
            case "open_pelsara_zero_settings":
                NavigateToChildView("network-providers", null);
                break;
            case "open_new_connection":
                NavigateToChildView("new-connection", null);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            await configurationReader.RefreshClients(CancellationToken);
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private async Task SetDefaultAsync(string? data)
    {
        // Malformed data is ignored without reporting an error.
        if (!TryParseConnection(data, out var configuration, out var clientId))
            return;

        try
        {
            await connectionManagementService.SetDefaultAsync(configuration, clientId, CancellationToken);
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private async Task ClearDefaultAsync(string? configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration))
            return;

        try
        {
            await connectionManagementService.ClearDefaultAsync(configuration, CancellationToken);
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private void RequestRemoveConfirmation(string? data)
    {
        if (!TryParseConnection(data, out var configuration, out var clientId))
            return;

        // The connection must be present in the current client list; an unknown pair shows no
        // dialog.
        var client = configurationReader.Clients.FirstOrDefault(c => c.Configuration == configuration && c.Id == clientId);
        if (client is null)
            return;

        _pendingRemoveData = data;
        // ConnectionName falls back to the client id when the client has no name, and deleting the
        // client is offered only for a connection that is not the current one.
        _pendingRemoveContent = new RemoveConnectionContent
        {
            ConnectionName = client.Name ?? clientId,
            CanDeleteClient = !IsCurrentConnection(configuration, clientId)
        };

        // RemoveConnectionConfirmedMessage is the type handled by the Receive method below, which
        // reads the pending fields set just above.
        ShowConfirmationDialog("Remove connection", _pendingRemoveContent, new RemoveConnectionConfirmedMessage(), "Remove", "Cancel", "RemoveConnectionTemplate");
    }

    public void Receive(RemoveConnectionConfirmedMessage message)
    {
        // The fields are copied and then cleared before anything else, so a cancelled or repeated
        // answer cannot reuse stale data.
        var data = _pendingRemoveData;
        // DeleteClient is read from the pending content when the answer arrives; a null content
        // counts as false.
        var deleteClient = _pendingRemoveContent is { DeleteClient: true };
        _pendingRemoveData = null;
        _pendingRemoveContent = null;

        if (message.Confirmed && data is not null)
        {
            _ = RemoveAsync(data, deleteClient);
        }
    }

    private async Task RemoveAsync(string? data, bool deleteClient)
    {
        if (!TryParseConnection(data, out var configuration, out var clientId))
            return;

        try
        {
            // The current connection is checked again here because it may have changed while the
            // dialog was open.
            if (deleteClient && !IsCurrentConnection(configuration, clientId))
            {
                // The client is deleted before the connection entry is removed.
                await connectionManagementService.TryDeleteConnectionClientAsync(configuration, clientId, CancellationToken);
            }

            await connectionManagementService.RemoveAsync(configuration, clientId, CancellationToken);
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    private bool IsCurrentConnection(string configuration, string clientId)
    {
        var current = configurationReader.CurrentClient;
        // Both configuration and id must match; a null current client matches nothing.
        return current != null && current.Configuration == configuration && current.Id == clientId;
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        Messenger.Send(new PageStateChanged());
    }

    private static bool TryParseConnection(string? data, out string configuration, out string clientId)
    {
        configuration = "";
        clientId = "";
        if (string.IsNullOrWhiteSpace(data))
            return false;

        // With a count of 2 only the first semicolon splits: "cfg;id;x" gives configuration "cfg"
        // and clientId "id;x", while "cfg" alone gives one part and fails.
        var parts = data.Split(';', 2);
        if (parts.Length != 2)
            return false;

        configuration = parts[0];
        clientId = parts[1];
        // Blank parts fail, so ";id" and "cfg; " are rejected.
        return !string.IsNullOrWhiteSpace(configuration) && !string.IsNullOrWhiteSpace(clientId);
    }
}
