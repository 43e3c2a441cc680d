/*
 * Keeps an in-memory list of genes from the compute service and reloads it when the current client
 * changes or any operation completes. Refreshes are serialized by a one-slot semaphore, and a
 * shared request flag lets queued refreshes collapse into one load. Progress and results reach
 * listeners through GenesChanged messages; failures either set ClientAuthFailed or publish an
 * ApplicationError. Initialize must be called before messages trigger any refresh.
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

public class GeneReaderService : IGeneReaderService, IHasInitialize,
    IRecipient<CurrentPelsaraClientChanged>,
    IRecipient<OperationCompleted>
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly ILogger _logger;
    private readonly IdentityEnvironment _environment;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Allows one load at a time; waiting refreshes queue here.
    /// </summary>
    private readonly SemaphoreSlim _loadGenesLock = new(1, 1);
    /// <summary>
    /// Atomically swapped sequence, so readers of LocalGenes see either the old list or the new
    /// list.
    /// </summary>
    private readonly AtomSeq<ObservableGene> _localGenes = AtomSeq<ObservableGene>();
    /// <summary>
    /// Client the last load ran against; used to ignore change messages that name the same client.
    /// </summary>
    private ClientWithConfiguration? _usedClient;
    private bool _refreshRequested;

    public GeneReaderService(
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

    public bool LoadingGenes { get; set; }
    public bool ClientAuthFailed { get; set; }

    public IEnumerable<ObservableGene> LocalGenes => _localGenes;

    public async Task RefreshLocalGenes(CancellationToken cancellationToken)
    {
        await RefreshGenesInternal(cancellationToken);
    }

    private ComputeClientsFactory? GetClientsFactory()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is null)
            return null;

        var options = new PelsaraComputeClientOptions(
                credentials: credentials,
                version: PelsaraComputeClientOptions.ServiceVersion.V1_0)
            {
                Diagnostics =
                {
                    IsDistributedTracingEnabled = true,
                    IsLoggingEnabled = true,
                    IsLoggingContentEnabled = true,
                }
            };

        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        var serviceEndpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);
        return new ComputeClientsFactory(options, serviceEndpoint);
    }

    private async Task RefreshGenesInternal(CancellationToken cancellationToken)
    {
        LoadingGenes = true;
        // Example: load A runs while refreshes B and C both set this flag and wait; B takes the
        // lock, clears the flag and loads; C then finds it false and returns.
        _refreshRequested = true;
        _messenger.Send(new GenesChanged(true));

        // Cancellation only interrupts the wait for the lock; the listing itself runs uncancelled.
        await _loadGenesLock.WaitAsync(cancellationToken);
        ClientWithConfiguration? currentClient = null;
        try
        {
            // A refresh queued behind a running one returns when a refresh that started after its
            // request has loaded already.
            if (!_refreshRequested)
                return;
            _refreshRequested = false;

            currentClient = _configurationReaderService.CurrentClient;
            if (currentClient is null)
            {
                // With no client selected, the list is emptied and the used client forgotten.
                _usedClient = null;
                ClearGenes();
                return;
            }

            _usedClient = currentClient;
            // Cleared before each attempt so an earlier auth failure does not linger after a new
            // try.
            ClientAuthFailed = false;
            var clientsFactory = GetClientsFactory();
            if (clientsFactory is null)
            {
                ClearGenes();
                return;
            }

            var genesClient = clientsFactory.CreateGenesClient();

            var genesList = new List<Gene>();
            // The whole listing is collected first, so a failure partway leaves the previous list
            // in place until the catch clears it.
            await foreach (var gene in genesClient.ListAsync())
                genesList.Add(gene);

            _localGenes.Swap(_ => genesList.Select(x => new ObservableGene(x)).ToSeq());

            _messenger.Send(new GenesChanged(false));
        }
        catch (AccessTokenException e)
        {
            // Token failures count as an auth problem rather than an application error.
            _logger.LogDebug(e, "Invalid access token for client {@client}", currentClient);
            ClientAuthFailed = true;
            ClearGenes();
        }
        catch (Exception e)
        {
            // Any other failure empties the list and is reported under the "genes" area.
            ClearGenes();
            _messenger.Send(new ApplicationError(e, "genes"));
        }
        finally
        {
            // Runs on every path, including early returns, so the loading flag resets and the lock
            // is always released.
            LoadingGenes = false;
            _messenger.Send(new GenesChanged(false));
            _loadGenesLock.Release();
        }
    }

    private void ClearGenes()
    {
        // Swapping in default leaves an empty sequence.
        _localGenes.Swap(_ => default);
        _messenger.Send(new GenesChanged(false));
    }

    public void Initialize()
    {
        _messenger.Register<CurrentPelsaraClientChanged>(this);
        _messenger.Register<OperationCompleted>(this);
    }

    /// <summary>
    /// Refreshes when the client is removed or differs from the one last loaded; the task is not
    /// awaited.
    /// </summary>
    public void Receive(CurrentPelsaraClientChanged message)
    {
        if (message.NewClient is null ||
            !message.NewClient.Equals(_usedClient))
            RefreshLocalGenes(CancellationToken.None);
    }

    /// <summary>
    /// Any completed operation reloads the list, since it may have added or removed genes.
    /// </summary>
    public void Receive(OperationCompleted message)
    {
        RefreshLocalGenes(CancellationToken.None);
    }
}
