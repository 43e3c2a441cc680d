/*
 * A hosted background service keeps the client configuration current by refreshing it on a timer,
 * and it listens on the messenger for installation-mode messages. ExecuteAsync subscribes,
 * refreshes once, and then loops on the timer. Receive updates a flag that UpdateClients checks
 * before each refresh, and it runs one refresh when an installation ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Refreshes the client list once at start and then every five minutes, pausing while an
/// installation runs.
/// </summary>
public class PelsaraClientsBackgroundWatcher : BackgroundService, IRecipient<InstallationModeMessage>
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly ILogger<PelsaraClientsBackgroundWatcher> _logger;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Receive sets this flag and UpdateClients reads it; while it is true, every refresh returns
    /// without calling the reader service.
    /// </summary>
    private bool _inInstallation;

    public PelsaraClientsBackgroundWatcher(IPelsaraConfigurationReaderService configurationReaderService, ILogger<PelsaraClientsBackgroundWatcher> logger, IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _messenger = messenger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Subscribing before the first refresh means an installation message sent during
            // startup still sets the flag.
            _messenger.Register(this);
            await UpdateClients(stoppingToken);
            using var clientsUpdater = new PeriodicTimer(TimeSpan.FromMinutes(5));
            
            try
            {
                while (await clientsUpdater.WaitForNextTickAsync(stoppingToken))
                {
                   await UpdateClients(stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // This runs on every exit path, so the messenger stops calling Receive after the
            // service stops.
            _messenger.UnregisterAll(this);
        }
    }

    private async Task UpdateClients(CancellationToken cancellationToken)
    {
        if (_inInstallation)
        {
            return;
        }

        // Like the catlet watcher, refresh errors are only logged, so a transient error never
        // stops the timer loop.
        try
        {
            await _configurationReaderService.RefreshClients(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error in clients background update");
        }
    }

    public async void Receive(InstallationModeMessage message)
    {
        try
        {
            var was = _inInstallation;
            _inInstallation = message.ActiveInstallation;

            // For example, a change from true to false passes and rescans, while false to false or
            // false to true returns.
            if(!was || _inInstallation)
                return;

            //rescan after installation stopped
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // The ten-second timeout bounds this catch-up refresh, and UpdateClients catches and
            // logs a cancellation from it.
            await UpdateClients(cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during installation mode change");
        }
    }
}
