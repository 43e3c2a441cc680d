/*
 * Keeps the list of catlets for the current client and reloads it when asked, when the current
 * client changes, and when an operation completes. A reload lists every catlet and replaces the
 * atomically held sequence in a single swap. That swap keeps configs already loaded and hides
 * catlets with pending operations. The reload then fetches each catlet's configuration one at a
 * time and sets it on the existing ObservableCatlet in place. A semaphore runs reloads one at a
 * time, and a request flag lets queued reloads return early. CatletsChanged is sent with true when
 * loading starts and with false after each visible change. Initialize must be called before any of
 * the two subscribed messages are received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Pelsara.ConfigModel.Json;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class CatletReaderService : ICatletReaderService, IHasInitialize, IRecipient<CurrentPelsaraClientChanged>, IRecipient<OperationCompleted>
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly ISystemInfoService _systemInfoService;
    private readonly IOperationMonitorService _operationMonitorService;
    private readonly ILogger _logger;
    private readonly IEnvironment _environment;
    private readonly IMessenger _messenger;
    /// <summary>
    /// A single permit, so only one reload runs at a time while later requests wait in
    /// RefreshCatletsInternal.
    /// </summary>
    private readonly SemaphoreSlim _loadCatletsLock = new(1, 1);
    /// <summary>
    /// Swap replaces the whole immutable sequence at once, so Catlets always yields a complete
    /// list, while config updates change the ObservableCatlet objects inside it without a swap.
    /// </summary>
    private readonly LanguageExt.AtomSeq<ObservableCatlet> _catlets = LanguageExt.Prelude.AtomSeq<ObservableCatlet>();
    /// <summary>
    /// The client the last reload proceeded with, compared against incoming
    /// CurrentPelsaraClientChanged messages.
    /// </summary>
    private ClientWithConfiguration? _usedClient;
    /// <summary>
    /// Every request sets this before waiting for the lock, and the reload that proceeds clears it.
    /// </summary>
    private bool _refreshRequested;

    public CatletReaderService(IPelsaraConfigurationReaderService configurationReaderService,
        ISystemInfoService systemInfoService,
        IOperationMonitorService operationMonitorService,
        ILogger logger,
        IEnvironment environment,
        IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _systemInfoService = systemInfoService;
        _operationMonitorService = operationMonitorService;
        _logger = logger;
        _environment = environment;
        _messenger = messenger;
    }

    public bool LoadingCatlets { get; set; }

    /// <summary>
    /// Reset only once a reload finds a current client, and set on AccessTokenException, so it
    /// stays true until the next reload gets that far.
    /// </summary>
    public bool ClientAuthFailed { get; set; }

    public IEnumerable<ObservableCatlet> Catlets => _catlets;

    public async Task RefreshCatlets(CancellationToken cancellationToken)
    {
        await RefreshCatletsInternal(cancellationToken);
    }

    /// <summary>
    /// Looks only at operations whose type is not Other and whose credentials id matches the
    /// current client. Example: old {A,B}, new {A,B,C}, pending create (no id) and stop B. Then
    /// oldIds is {A,B} minus {"",B}, which is {A}, so only A is shown and C stays hidden until the
    /// pending operations are gone. With an empty old list and only a create operation pending, the
    /// last branch runs with no blocked ids and the whole new list is shown.
    /// </summary>
    private LanguageExt.Seq<ObservableCatlet> FilterCatletsForPendingOperations(
        LanguageExt.Seq<ObservableCatlet> oldCatlets,
        LanguageExt.Seq<ObservableCatlet> newCatlets,
        IReadOnlyCollection<ComputeOperation> pendingOperations,
        string currentClientId)
    {
        var catletOps = pendingOperations
            .Where(op => op.CatletOperationType != CatletOperationType.Other
                         && op.CredentialsId == currentClientId)
            .ToArray();

        if (catletOps.Length == 0)
            return newCatlets;

        // If any pending operation has no CatletId (e.g. CreateCatlet / ImportCatlet),
        // we can't filter specific catlets — just preserve old visible catlets, less those with
        // pending operations, to avoid a gap.
        if (catletOps.Where(op => string.IsNullOrEmpty(op.CatletId)).Any() && !oldCatlets.IsEmpty)
        {
            var oldIds = oldCatlets.Select(c => c.Id).ToHashSet();
            oldIds.ExceptWith(catletOps.Select(op => op.CatletId ?? ""));
            return newCatlets.Filter(c => oldIds.Contains(c.Id));
        }

        // Otherwise, filter out only the specific catlets with pending operations
        var blockedIds = catletOps
            .Where(op => !string.IsNullOrEmpty(op.CatletId))
            .Select(op => op.CatletId)
            .ToHashSet();

        return newCatlets.Filter(c => !blockedIds.Contains(c.Id));
    }

    private async Task RefreshCatletsInternal(CancellationToken cancellationToken)
    {
        // These are set before waiting on the lock, so the loading state is reported even for a
        // request that later returns without reloading.
        LoadingCatlets = true;
        _refreshRequested = true;
        _messenger.Send(new CatletsChanged(true));

        await _loadCatletsLock.WaitAsync(cancellationToken);
        ClientWithConfiguration? currentClient = null;
        try
        {
            // A refresh queued behind another returns when a refresh that started after its request
            // has loaded already, so a burst of requests collapses into one reload.
            if (!_refreshRequested)
            {
                return;
            }
            _refreshRequested = false;

            currentClient = _configurationReaderService.CurrentClient;

            // With no client, _usedClient is reset, so the next client-changed message naming any
            // client triggers a reload.
            if (currentClient == null)
            {
                _usedClient = null;
                ClearCatlets();
                return;
            }
            // Remembered so a CurrentPelsaraClientChanged naming the same client does not trigger a
            // reload.
            _usedClient = currentClient;

            ClientAuthFailed = false;
            var credentials = _configurationReaderService.GetCurrentCredentials();
            // Missing credentials empty the list but leave _usedClient set to the client.
            if (credentials == null)
            {
                ClearCatlets();
                return;
            }

            var options = new PelsaraComputeClientOptions(
                credentials,
                PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview);

            options.Diagnostics.IsDistributedTracingEnabled = true;
            options.Diagnostics.IsLoggingEnabled = true;
            options.Diagnostics.IsLoggingContentEnabled = true;
            options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

            var endpointLookup = new EndpointLookup(_environment);

            var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);

            var clientFactory = new ComputeClientsFactory(options, endpoint);

            var client = clientFactory.CreateCatletsClient();

            var catletList = new List<Catlet>();

            // The full listing is collected before anything is swapped in, so the UI never sees a
            // partial list.
            await foreach (var catlet in client.ListAsync())
            {
                catletList.Add(catlet);
            }

            // System info supplies the known IPv4 networks that FindAccessIp matches addresses
            // against.
            var systemInfo = await _systemInfoService.GetCachedSystemInfo(cancellationToken);

            // First pass: Update catlets without config/icon data (fast)
            _catlets.Swap(old =>
            {
                var oldById = old.ToDictionary(c => c.Id);
                var newCatlets = catletList.Select(catlet =>
                {
                    // A catlet not seen before gets a placeholder config holding only its name and
                    // project name, with ConfigLoading true. A known catlet keeps its previous
                    // config and loading flag, so a reload does not blank configs already shown.
                    if (!oldById.TryGetValue(catlet.Id, out var oldCatlet))
                    {
                        // New catlet - create without config
                        return new ObservableCatlet(
                            catlet,
                            catlet.Status.ToString(),
                            FindAccessIp(catlet, systemInfo),
                            new Pelsara.ConfigModel.Catlets.CatletConfig
                            {
                                Name = catlet.Name,
                                Project = catlet.Project?.Name
                            },
                            true);
                    }

                    // Existing catlet - preserve config if we have it
                    return new ObservableCatlet(
                        catlet,
                        catlet.Status.ToString(),
                        FindAccessIp(catlet, systemInfo),
                        oldCatlet.Config,
                        oldCatlet.ConfigLoading);
                }).ToArray().ToSeq();

                // Filter out catlets with pending operations to prevent re-showing them
                var currentClientId = currentClient != null
                    ? ConnectionScope.Key(currentClient.Configuration, currentClient.Id)
                    : "";
                var pendingOps = currentClient != null
                    ? _operationMonitorService.GetPendingOperations(currentClientId)
                    : (IReadOnlyCollection<ComputeOperation>)Array.Empty<ComputeOperation>();

                // The old sequence is passed in so the filter can hold back catlets that were not
                // visible before while an operation without a catlet id is pending.
                return FilterCatletsForPendingOperations(old, newCatlets, pendingOps, currentClientId);
            });

            // Send update - UI now shows name/status/IP
            _messenger.Send(new CatletsChanged(false));

            // Second pass: Fetch config data individually and update progressively
            foreach (var catlet in catletList)
            {
                try
                {
                    // Configs are fetched one after another; a failure for one catlet is handled
                    // per catlet and does not stop the rest.
                    var configResponse = await client.GetConfigAsync(catlet.Id, cancellationToken);

                    // Update just this catlet's config property
                    var observableCatlet = Catlets.FirstOrDefault(x => x.Id == catlet.Id);
                    if (observableCatlet != null && configResponse.Value != null)
                    {
                        var config = CatletConfigJsonSerializer.Deserialize(
                            configResponse.Value.Configuration);
                        observableCatlet.Config = config;
                        observableCatlet.ConfigLoading = false;
                    }
                    else if (observableCatlet != null)
                    {
                        // A response without a value only ends the loading state and keeps the
                        // placeholder or previous config.
                        observableCatlet.ConfigLoading = false;
                    }
                }
                catch (Exception ex)
                {
                    // If config fails, mark as not loading
                    var observableCatlet = Catlets.FirstOrDefault(x => x.Id == catlet.Id);
                    if (observableCatlet != null)
                    {
                        observableCatlet.ConfigLoading = false;
                    }
                    // The error is reported, but the list is kept and the loop continues with the
                    // next catlet.
                    _messenger.Send(new ApplicationError(ex, "catlets"));
                }
            }

            _messenger.Send(new CatletsChanged(false));
        }
        catch (AccessTokenException ex)
        {
            // Token failures are logged at debug level only and raise no ApplicationError; the
            // flag lets callers tell this case apart from an empty list.
            _logger.LogDebug(ex, "Invalid access token for client {@client}", currentClient);
            ClientAuthFailed = true;
            ClearCatlets();
        }
        catch (Exception ex)
        {
            ClearCatlets();
            _messenger.Send(new ApplicationError(ex, "catlets"));
        }
        finally
        {
            // Also runs for early returns, so every request that got the lock ends with
            // CatletsChanged(false) and releases it.
            LoadingCatlets = false;
            _messenger.Send(new CatletsChanged(false));
            _loadCatletsLock.Release();
        }
    }

    private static string? FindAccessIp(Catlet catlet, SystemInfo systemInfo)
    {
        var networks = systemInfo.NetworksV4.Select(System.Net.IPNetwork.Parse).ToArray();
        var floatingIps = catlet.Networks
            .SelectMany(x => x.FloatingPort.IpV4Addresses)
            .Select(IPAddress.Parse)
            .ToArray();

        foreach (var ipAddress in floatingIps)
        {
            if (networks.Any(network => network.Contains(ipAddress)))
                return ipAddress.ToString();
        }

        // Fallback: use reported IPs on known network
        var reportedIps = catlet.Networks
            .SelectMany(x => x.IpV4Addresses)
            .Select(IPAddress.Parse)
            .ToArray();

        return networks.SelectMany(ipNetwork => reportedIps, (ipNetwork, ipAddress) => new { ipNetwork, ipAddress })
            .Where(a => a.ipNetwork.Contains(a.ipAddress))
            .Select(a => a.ipAddress)
            .FirstOrDefault()?.ToString();
    }

    private void ClearCatlets()
    {
        // The default Seq is empty, so this leaves Catlets yielding no items.
        _catlets.Swap(_ => default);
        _messenger.Send(new CatletsChanged(false));
    }

    /// <summary>
    /// Messages sent before this registration are not received, so no automatic reload happens
    /// until it has run.
    /// </summary>
    public void Initialize()
    {
        _messenger.Register<CurrentPelsaraClientChanged>(this);
        _messenger.Register<OperationCompleted>(this);
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // A null client always triggers a reload, which clears the list; a client equal to the
        // last one used is ignored.
        if (message.NewClient == null || !message.NewClient.Equals(_usedClient))
        {
            // Not awaited, so the caller does not wait; with CancellationToken.None the lock wait
            // cannot be cancelled, and errors are handled inside the reload.
            _ = RefreshCatlets(CancellationToken.None);
        }
    }

    public void Receive(OperationCompleted message)
    {
        // Reloading after every completed operation recomputes the pending-operation filter, so
        // hidden catlets can reappear.
        _ = RefreshCatlets(CancellationToken.None);
    }
}
