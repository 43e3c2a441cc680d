/*
 * Loads the current client's virtual disks from the compute API into an atomically swapped
 * sequence, links each disk to its parent, and reports progress with VirtualDisksChanged messages.
 * RefreshVirtualDisks is the one load path, called both for a client change and for a finished
 * operation. The semaphore and _refreshRequested let only one load run while folding queued
 * requests together. Initialize must run first, since it registers the message recipients. Every
 * failure empties the list; token errors set ClientAuthFailed, and other errors are sent as
 * ApplicationError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using LanguageExt;
using Microsoft.Extensions.Logging;
using static LanguageExt.Prelude;
using IdentityEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

/// <summary>
/// Caches the virtual disks of the current client and reloads them when the client changes or any
/// operation completes; state changes are announced with VirtualDisksChanged.
/// </summary>
public class VirtualDiskReaderService : IVirtualDiskReaderService, IHasInitialize,
    IRecipient<CurrentPelsaraClientChanged>,
    IRecipient<OperationCompleted>
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly ILogger _logger;
    private readonly IdentityEnvironment _environment;
    private readonly IMessenger _messenger;
    private readonly SemaphoreSlim _loadDisksLock = new(1, 1);
    /// <summary>
    /// Swap replaces the whole sequence at once, so readers of VirtualDisks see either the old list
    /// or the new one.
    /// </summary>
    private readonly AtomSeq<ObservableVirtualDisk> _virtualDisks = AtomSeq<ObservableVirtualDisk>();
    /// <summary>
    /// The client used by the last load, or null after a clear. Receive compares against it to skip
    /// reloading for the same client.
    /// </summary>
    private ClientWithConfiguration? _usedClient;
    /// <summary>
    /// Set by every call before it waits and cleared by the call that actually loads.
    /// </summary>
    private bool _refreshRequested;

    public VirtualDiskReaderService(
        IPelsaraConfigurationReaderService configurationReaderService,
        ILogger logger,
        IdentityEnvironment environment,
        IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _environment = environment;
        _messenger = messenger;
    }

    public bool LoadingDisks { get; set; }
    public bool ClientAuthFailed { get; set; }

    public IEnumerable<ObservableVirtualDisk> VirtualDisks => _virtualDisks;

    public async Task RefreshVirtualDisks(CancellationToken cancellationToken)
    {
        LoadingDisks = true;
        _refreshRequested = true;
        // Sent before waiting, so listeners see loading even while this call is queued.
        _messenger.Send(new VirtualDisksChanged(true));

        await _loadDisksLock.WaitAsync(cancellationToken);
        ClientWithConfiguration? currentClient = null;
        try
        {
            // A refresh queued behind a running one returns when a refresh that started after its
            // request has loaded already.
            if (!_refreshRequested)
                return;
            _refreshRequested = false;

            currentClient = _configurationReaderService.CurrentClient;
            var credentials = _configurationReaderService.GetCurrentCredentials();
            // Without a client or credentials the list is cleared. The return still runs finally,
            // which releases the lock.
            if (currentClient is null || credentials is null)
            {
                _usedClient = null;
                ClearDisks();
                return;
            }

            _usedClient = currentClient;
            // Reset before the request, so an earlier failure is not shown for this attempt.
            ClientAuthFailed = false;

            // The options and clients are built anew on each refresh from the current credentials,
            // with the endpoint looked up under "compute" for their configuration.
            var options = new PelsaraComputeClientOptions(
                credentials: credentials,
                version: PelsaraComputeClientOptions.ServiceVersion.V1_0);
            var endpoint = new EndpointLookup(_environment).GetEndpoint("compute", credentials.Configuration);
            var disksClient = new ComputeClientsFactory(options, endpoint).CreateVirtualDisksClient();

            var disks = new List<ObservableVirtualDisk>();
            // The whole list is read before Swap. If listing fails partway, the catch clears the
            // disks, so a partial list is never published.
            await foreach (var disk in disksClient.ListAsync(cancellationToken: cancellationToken))
                disks.Add(new ObservableVirtualDisk(disk));

            // Parents are linked among the listed disks by id.
            foreach (var disk in disks.Where(d => !string.IsNullOrEmpty(d.Value.ParentId)))
                disk.Parent = disks.FirstOrDefault(p => p.Id == disk.Value.ParentId)!;

            _virtualDisks.Swap(_ => disks.ToSeq());
        }
        catch (AccessTokenException e)
        {
            _logger.LogDebug(e, "Invalid access token for client {@client}", currentClient);
            ClientAuthFailed = true;
            ClearDisks();
        }
        catch (Exception e)
        {
            ClearDisks();
            _messenger.Send(new ApplicationError(e, "virtual disks"));
        }
        finally
        {
            // Runs on every path, early returns included. On clear paths
            // VirtualDisksChanged(false) goes out twice, once from ClearDisks and once here.
            LoadingDisks = false;
            _messenger.Send(new VirtualDisksChanged(false));
            _loadDisksLock.Release();
        }
    }

    private void ClearDisks()
    {
        // A default Seq is empty, so this empties the list.
        _virtualDisks.Swap(_ => default);
        _messenger.Send(new VirtualDisksChanged(false));
    }

    public void Initialize()
    {
        _messenger.Register<CurrentPelsaraClientChanged>(this);
        _messenger.Register<OperationCompleted>(this);
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // Reloads when the new client is null or not Equal to the one last loaded. A null client
        // ends in the clear path; the same client again causes no reload.
        if (message.NewClient is null ||
            !message.NewClient.Equals(_usedClient))
            RefreshVirtualDisks(CancellationToken.None);
    }

    public void Receive(OperationCompleted message)
    {
        // Every completed operation triggers a reload, whatever resource it touched.
        RefreshVirtualDisks(CancellationToken.None);
    }
}
