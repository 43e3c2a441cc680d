/*
 * Runs a settings page that reads the network provider YAML from the local pelsara-zero service,
 * together with the host's adapters and switches, and applies edited YAML submitted by the view.
 * HandleCommand routes string commands from the view to LoadAsync or ApplyAsync and discards the
 * returned tasks. OnActivated starts a load only for an administrator. Both async methods update
 * the private fields and send PageStateChanged when they start and again in their finally blocks.
 * GetViewData rebuilds a JSON-serializable snapshot from those fields on each call and re-parses
 * the YAML summaries every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Settings;

/// <summary>
/// View model for the Settings > Network Providers page. Shows the configured
/// physical providers and the host's adapters and switches, and applies an
/// edited YAML provider configuration.
/// </summary>
public class NetworkProvidersViewModel : PageViewModel
{
    private readonly IProviderConfigService _providerConfigService;
    private readonly IPelsaraZeroNetworkService _pelsaraZeroNetworkService;
    private readonly IHostNetworkInfoService _hostNetworkInfoService;
    private readonly UserInfo _userInfo;

    /// <summary>
    /// Holds the YAML last read from the service or last applied successfully. While it is null,
    /// GetViewData produces no summaries and skips ParseSummaries.
    /// </summary>
    private string? _providersYaml;
    private string? _loadError;
    private string? _saveError;
    private bool _isLoading;
    private bool _isSaving;
    private bool _applySucceeded;
    /// <summary>
    /// Stays false until a LoadAsync call passes the availability check or fails. GetViewData uses
    /// it to keep is_loading true for an administrator before the first load finishes.
    /// </summary>
    private bool _availabilityChecked;
    private bool _zeroInstalled;
    private bool _zeroRunning;
    /// <summary>
    /// Collects the progress messages of the current apply. ApplyAsync clears it before validating,
    /// so a rejected YAML also removes the previous log.
    /// </summary>
    private readonly List<ImportMessage> _applyLog = [];
    /// <summary>
    /// Starts as empty arrays so GetViewData can project these without null checks before any load
    /// has completed.
    /// </summary>
    private IReadOnlyList<HostAdapter> _adapters = Array.Empty<HostAdapter>();
    private IReadOnlyList<HyperVSwitch> _switches = Array.Empty<HyperVSwitch>();
    private string? _primaryNetwork;
    private string? _primaryGateway;

    /// <param name="messenger">Message hub.</param>
    /// <param name="log">Logger.</param>
    /// <param name="providerConfigService">Validates and parses the provider YAML.</param>
    /// <param name="pelsaraZeroNetworkService">Access to the local pelsara-zero service.</param>
    /// <param name="hostNetworkInfoService">Network information of the local host.</param>
    /// <param name="userInfo">Holds whether the current user is an administrator.</param>
    public NetworkProvidersViewModel(
        IMessenger messenger,
        ILogger log,
        IProviderConfigService providerConfigService,
        IPelsaraZeroNetworkService pelsaraZeroNetworkService,
        IHostNetworkInfoService hostNetworkInfoService,
        UserInfo userInfo)
        : base(messenger, log)
    {
        _providerConfigService = providerConfigService;
        _pelsaraZeroNetworkService = pelsaraZeroNetworkService;
        _hostNetworkInfoService = hostNetworkInfoService;
        _userInfo = userInfo;
    }

    /// <inheritdoc />
    public override string PageName => "network-providers";

    /// <inheritdoc />
    public override string HeaderTitle => "Network Providers";

    /// <inheritdoc />
    protected override void OnActivated()
    {
        base.OnActivated();

        // Reading the configuration requires administrator rights - only load when elevated.
        if (_userInfo.IsAdmin)
            _ = LoadAsync();
    }

    /// <inheritdoc />
    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "elevate_for_settings":
                // Access rights required: re-launch this page elevated (UAC prompt).
                Messenger.Send(new ApplicationMessage
                {
                    Type = ApplicationMessageType.Elevate,
                    Payload = new StartupAppState { Path = "settings/network-providers" },
                });
                break;
            case "reload_provider_config":
                // The task is discarded, so LoadAsync must absorb its own failures; its catch
                // blocks handle every exception thrown by its body.
                _ = LoadAsync();
                break;
            case "apply_network_providers":
                // The raw command data is passed through unchanged, and ApplyAsync ignores null or
                // blank input.
                _ = ApplyAsync(data);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private async Task LoadAsync()
    {
        // Makes the rest of the method run as a continuation, so HandleCommand and OnActivated
        // return before the first PageStateChanged is sent.
        await Task.Yield();

        _isLoading = true;
        _loadError = null;
        Messenger.Send(new PageStateChanged());

        try
        {
            // This call is synchronous but sits inside the try block, so an exception from it also
            // sets _loadError and marks availability as checked.
            var availability = _pelsaraZeroNetworkService.CheckAvailability();
            _zeroInstalled = availability.ExeFound;
            _zeroRunning = availability.ServiceRunning;
            _availabilityChecked = true;

            // When pelsara-zero is missing or stopped, nothing is read; earlier YAML, adapters and
            // switches stay as they were, and the flags tell the view why.
            if (!availability.ExeFound || !availability.ServiceRunning)
                return;

            // Both requests start before either is awaited, so they run at the same time. If the
            // YAML request throws, the host-info task is never awaited and the earlier adapters
            // and switches are kept.
            var yamlTask = _pelsaraZeroNetworkService.GetProviderConfigYaml(CancellationToken);
            var hostInfoTask = _hostNetworkInfoService.GetHostNetworkInfo(CancellationToken);

            _providersYaml = await yamlTask;
            var hostInfo = await hostInfoTask;
            _adapters = hostInfo.Adapters;
            _switches = hostInfo.Switches;
            _primaryNetwork = hostInfo.PrimaryNetwork;
            _primaryGateway = hostInfo.PrimaryGateway;
        }
        catch (OperationCanceledException)
        {
            // On cancellation, _loadError stays null and the previous data is kept; only the flag
            // is set so the spinner stops.
            _availabilityChecked = true;
        }
        catch (Exception ex)
        {
            _availabilityChecked = true;
            // Messages from PelsaraZeroUnavailableException are shown as is; any other failure gets
            // a generic text and details go only to the debug log and OnError.
            _loadError = ex is PelsaraZeroUnavailableException
                ? ex.Message
                : "The network provider configuration could not be loaded.";
            Logger.LogDebug(ex, "Failed to load network provider configuration");
            OnError(ex);
        }
        finally
        {
            // Runs on every exit path, including the early return when pelsara-zero is missing or
            // stopped.
            _isLoading = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    private async Task ApplyAsync(string? yaml)
    {
        // Blank input returns without clearing the log or error and without sending a state
        // change.
        if (string.IsNullOrWhiteSpace(yaml))
            return;

        _applyLog.Clear();
        _applySucceeded = false;
        _saveError = null;

        // Validate locally before applying.
        var validation = _providerConfigService.Validate(yaml);
        if (!validation.IsValid)
        {
            // Each error goes on its own line; for example, errors "a" and "b" become "a\nb".
            // _isSaving is never set and the service is not called.
            _saveError = string.Join("\n", validation.Errors);
            Messenger.Send(new PageStateChanged());
            return;
        }

        _isSaving = true;
        Messenger.Send(new PageStateChanged());

        // Each reported message is appended and triggers a view refresh. Progress<T> invokes this
        // handler through the SynchronizationContext captured at construction, if one exists.
        var progress = new Progress<ImportMessage>(message =>
        {
            _applyLog.Add(message);
            Messenger.Send(new PageStateChanged());
        });

        try
        {
            // The YAML passed here has already passed local validation; the service can still
            // reject it through result.Success.
            var result = await _pelsaraZeroNetworkService.ImportProviderConfig(yaml, progress, CancellationToken);
            if (result.Success)
            {
                // Reflect the applied configuration in the read-only view.
                _providersYaml = yaml;
                _applySucceeded = true;
            }
            else
            {
                // Used when the service reports failure without giving a message.
                _saveError = result.ErrorMessage ?? "The network provider configuration could not be applied.";
            }
        }
        catch (OperationCanceledException)
        {
            // Keep the log shown - the user can retry.
        }
        catch (PelsaraZeroUnavailableException ex)
        {
            // Unavailability messages are shown as they are, the same as in LoadAsync.
            _saveError = ex.Message;
        }
        catch (Exception ex)
        {
            // Unlike LoadAsync, the raw exception message reaches the view here and OnError is not
            // called.
            Logger.LogDebug(ex, "Failed to apply network provider configuration");
            _saveError = ex.Message;
        }
        finally
        {
            _isSaving = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    /// <inheritdoc />
    public override object GetViewData()
    {
        // Parsing repeats on every call, so the summaries always match the current _providersYaml.
        var summaries = _providersYaml is null
            ? Array.Empty<ProviderSummary>()
            : _providerConfigService.ParseSummaries(_providersYaml);

        // Arguments are positional and must follow the ViewData parameter order. For the spinner:
        // an administrator with _isLoading false and _availabilityChecked false still gets
        // is_loading true; a non-administrator never loads, so the value follows _isLoading alone.
        return new ViewData(
            _userInfo.IsAdmin,
            _zeroInstalled,
            _zeroRunning,
            _providersYaml,
            summaries.Select(s => new ProviderSummaryView(
                s.Name, s.Type, s.BridgeName, s.SwitchName, s.Adapters.ToArray(),
                s.PrimaryCidr, s.SubnetCount)).ToArray(),
            _loadError,
            _saveError,
            // Show the spinner until elevated reads have completed.
            _isLoading || (_userInfo.IsAdmin && !_availabilityChecked),
            _isSaving,
            _applyLog.Select(m => new ApplyLogEntry(m.Kind, m.Text)).ToArray(),
            _applySucceeded,
            _adapters.Select(a => new AdapterView(a.Name, a.Kind, a.LinkUp, a.Network, a.Gateway)).ToArray(),
            _switches.Select(s => new SwitchView(s.Name)).ToArray(),
            _primaryNetwork,
            _primaryGateway);
    }

    /// <summary>
    /// The JsonPropertyName values form the snake_case contract with the view. Renaming a C#
    /// property keeps the JSON unchanged, but changing an attribute value changes what the view
    /// receives.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("is_elevated")]
        bool IsElevated,
        [property: JsonPropertyName("zero_installed")]
        bool ZeroInstalled,
        [property: JsonPropertyName("zero_running")]
        bool ZeroRunning,
        [property: JsonPropertyName("providers_yaml")]
        string? ProvidersYaml,
        [property: JsonPropertyName("provider_summaries")]
        ProviderSummaryView[] ProviderSummaries,
        [property: JsonPropertyName("load_error")]
        string? LoadError,
        [property: JsonPropertyName("save_error")]
        string? SaveError,
        [property: JsonPropertyName("is_loading")]
        bool IsLoading,
        [property: JsonPropertyName("is_saving")]
        bool IsSaving,
        [property: JsonPropertyName("apply_log")]
        ApplyLogEntry[] ApplyLog,
        [property: JsonPropertyName("apply_succeeded")]
        bool ApplySucceeded,
        [property: JsonPropertyName("available_adapters")]
        AdapterView[] AvailableAdapters,
        [property: JsonPropertyName("available_switches")]
        SwitchView[] AvailableSwitches,
        [property: JsonPropertyName("host_primary_network")]
        string? HostPrimaryNetwork,
        [property: JsonPropertyName("host_primary_gateway")]
        string? HostPrimaryGateway);

    /// <summary>
    /// One entry per parsed provider summary. Adapters is copied to an array in GetViewData, and
    /// PrimaryCidr may be null.
    /// </summary>
    private record ProviderSummaryView(
        [property: JsonPropertyName("name")]
        string Name,
        [property: JsonPropertyName("type")]
        string Type,
        [property: JsonPropertyName("bridge_name")]
        string BridgeName,
        [property: JsonPropertyName("switch_name")]
        string SwitchName,
        [property: JsonPropertyName("adapters")]
        string[] Adapters,
        [property: JsonPropertyName("primary_cidr")]
        string? PrimaryCidr,
        [property: JsonPropertyName("subnet_count")]
        int SubnetCount);

    /// <summary>
    /// Kind and Text are taken directly from each ImportMessage collected during an apply.
    /// </summary>
    private record ApplyLogEntry(
        [property: JsonPropertyName("kind")]
        string Kind,
        [property: JsonPropertyName("text")]
        string Text);

    /// <summary>
    /// Network and Gateway may be null; they are copied from the host adapter data.
    /// </summary>
    private record AdapterView(
        [property: JsonPropertyName("name")]
        string Name,
        [property: JsonPropertyName("kind")]
        string Kind,
        [property: JsonPropertyName("link_up")]
        bool LinkUp,
        [property: JsonPropertyName("network")]
        string? Network,
        [property: JsonPropertyName("gateway")]
        string? Gateway);

    /// <summary>
    /// Carries only the switch name to the view.
    /// </summary>
    private record SwitchView(
        [property: JsonPropertyName("name")]
        string Name);
}
