/*
 * Keeps an in-memory list of the identity service's clients for the active connection. It
 * refreshes the list on demand, or when a CurrentPelsaraClientChanged message names a different
 * connection; Initialize must run first so the messenger delivers those messages. A refresh runs
 * under a one-slot semaphore, lists clients through a ClientsClient built from the current
 * credentials, drops the system client and swaps the result into an atomic sequence. Progress is
 * announced with IdentityClientsChanged messages. Authorization failures set ClientAuthFailed,
 * other errors are reported as ApplicationError, and every failure leaves the list empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.App.Messages;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityClient;
using Pelsara.IdentityModel.Clients;
using LanguageExt;
using Microsoft.Extensions.Logging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

public class IdentityClientReaderService : IIdentityClientReaderService, IHasInitialize, IRecipient<CurrentPelsaraClientChanged>
{
    private IPelsaraConfigurationReaderService _configurationReaderService;
    private ILogger _logger;
    private IEnvironment _environment;
    private IMessenger _messenger;

    /// <summary>
    /// Id of a client that is never listed; any ListAsync result matching it, ignoring case, is
    /// skipped.
    /// </summary>
    public const string SystemClientId = "system-client";

    public IdentityClientReaderService(IPelsaraConfigurationReaderService configurationReaderService,
        ILogger logger,
        IEnvironment environment,
        IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _environment = environment;
        _messenger = messenger;
    }

    public bool LoadingClients { get; set; }

    public bool ClientAuthFailed { get; set; }

    public IEnumerable<ObservableIdentityClient> Clients => _clients;

    public async Task RefreshClients(CancellationToken cancellationToken)
    {
        await RefreshClientsInternal(cancellationToken);
    }

    /// <summary>
    /// Lets only one refresh load at a time; further callers wait here rather than starting a
    /// parallel listing.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// Held in an AtomSeq so readers of Clients see either the old or the new whole list, never a
    /// half-filled one, because each refresh builds its list first and swaps it in once.
    /// </summary>
    private readonly AtomSeq<ObservableIdentityClient> _clients = Prelude.AtomSeq<ObservableIdentityClient>();
    /// <summary>
    /// The configuration the last refresh loaded for; Receive compares incoming connections with it
    /// to skip needless reloads.
    /// </summary>
    private ClientWithConfiguration? _usedClient;
    private bool _refreshRequested;

    /// <summary>
    /// Unlike the operation service, this returns null instead of throwing when there are no
    /// credentials or no identity endpoint, and the refresh treats that as an empty list rather
    /// than an error.
    /// </summary>
    private ClientsClient? GetClientsClient()
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();

        if (credentials is null)
            return null;

        var lookup = new EndpointLookup(_environment);
        var identityEndpoint = lookup.GetEndpoint("identity", credentials.Configuration);
        if (identityEndpoint is null)
            return null;

        var options = new PelsaraIdentityClientOptions(credentials);
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        return new IdentityClientsFactory(options, identityEndpoint).CreateClientsClient();
    }

    private async Task RefreshClientsInternal(CancellationToken cancellationToken)
    {
        // These are set before waiting on the lock, so listeners see loading at once and the flag
        // records this request even while another refresh holds the lock.
        LoadingClients = true;
        _refreshRequested = true;
        _messenger.Send(new IdentityClientsChanged(true));

        // The wait sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it did not take.
        await _loadLock.WaitAsync(cancellationToken);
        ClientWithConfiguration? currentClient = null;
        try
        {
            // A refresh that was queued behind another returns without a second load when a
            // refresh that started after its request has loaded already.
            if(!_refreshRequested)
                return;
            _refreshRequested = false;

            // With no current connection the list is cleared and _usedClient reset, so any later
            // non-null connection counts as changed in Receive.
            currentClient = _configurationReaderService.CurrentClient;
            if (currentClient is null)
            {
                _usedClient = null;
                ClearClients();
                return;
            }

            _usedClient = currentClient;
            // ClientAuthFailed is reset only once a connection exists; the no-connection path
            // above keeps the previous value.
            ClientAuthFailed = false;

            var identityClient = GetClientsClient();
            if (identityClient is null)
            {
                ClearClients();
                return;
            }

            // Id of the credentials in use, or null when there are none, handed to each
            // ObservableIdentityClient.
            var currentClientId = _configurationReaderService.GetCurrentCredentials()?.Id;

            var observableClients = new List<ObservableIdentityClient>();
            await foreach (var client in identityClient.ListAsync(cancellationToken) )
            {
                if (string.Equals(client.Id, SystemClientId, StringComparison.OrdinalIgnoreCase))
                    continue;

                observableClients.Add(new ObservableIdentityClient(client, currentClientId));
            }

            _clients.Swap(_ => observableClients.ToSeq());

            _messenger.Send(new IdentityClientsChanged(false));
        }
        catch (IdentityModel.Clients.AccessTokenException ex)
        {
            // Token failures and HTTP 401 or 403 responses mark ClientAuthFailed and clear the
            // list without raising ApplicationError. Any other exception clears the list and is
            // reported under the "identities" key.
            _logger.LogDebug(ex, "Invalid access token for client {@client}", currentClient);
            ClientAuthFailed = true;
            ClearClients();
        }
        catch (RequestFailedException ex) when (ex.Status is 401 or 403)
        {
            _logger.LogDebug(ex, "Identity client access denied for client {@client}", currentClient);
            ClientAuthFailed = true;
            ClearClients();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not list identity clients");
            ClearClients();
            _messenger.Send(new ApplicationError(ex, "identities"));
        }
        finally
        {
            // Runs on every path once the lock is held, including the early returns, so
            // LoadingClients drops and the slot is freed.
            LoadingClients = false;
            _messenger.Send(new IdentityClientsChanged(false));
            _loadLock.Release();
        }
    }

    private void ClearClients()
    {
        // Replaces the sequence with its default, emptying Clients, and notifies listeners.
        _clients.Swap(_ => default);
        _messenger.Send(new IdentityClientsChanged(false));
    }

    public void Initialize()
    {
        _messenger.Register(this);
    }

    /// <summary>
    /// A null new connection always triggers a refresh, which then clears the list. A non-null one
    /// reloads only when it differs from _usedClient by Equals. The refresh task is started here
    /// and not awaited.
    /// </summary>
    public void Receive(CurrentPelsaraClientChanged message)
    {
        if (message.NewClient is null
            || !message.NewClient.Equals(_usedClient))
            RefreshClients(CancellationToken.None);
    }
}
