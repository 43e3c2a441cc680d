/*
 * Keeps the catlet list current by asking the reader service to refresh once at startup and then
 * once a minute until the host stops. It also listens for installation-mode messages. The shared
 * _inInstallation flag makes every refresh return early while an installation is active, and a
 * refresh runs at once when an installation ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class CatletsBackgroundWatcher : BackgroundService, IRecipient<InstallationModeMessage>
{
    private readonly ICatletReaderService _catletReaderService;
    private readonly ILogger<CatletsBackgroundWatcher> _logger;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Written only by Receive and read by UpdateCatlets before each refresh.
    /// </summary>
    private bool _inInstallation;

    public CatletsBackgroundWatcher(ICatletReaderService catletReaderService, ILogger<CatletsBackgroundWatcher> logger, IMessenger messenger)
    {
        _catletReaderService = catletReaderService;
        _logger = logger;
        _messenger = messenger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Registration comes before the first refresh, and the finally block removes it on
            // every exit from the loop, including an exception.
            _messenger.Register(this);
            await UpdateCatlets(stoppingToken);
            using var catletsUpdater = new PeriodicTimer(TimeSpan.FromMinutes(1));
            
            try
            {
                // When stoppingToken is cancelled, the wait throws OperationCanceledException, and
                // the empty catch below turns that into a normal shutdown.
                while (await catletsUpdater.WaitForNextTickAsync(stoppingToken))
                {
                   await UpdateCatlets(stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            _messenger.UnregisterAll(this);
        }
    }

    private async Task UpdateCatlets(CancellationToken cancellationToken)
    {
        if (_inInstallation)
        {
            return;
        }

        try
        {
            await _catletReaderService.RefreshCatlets(cancellationToken);
        }
        catch (Exception ex)
        {
            // A failed refresh is only logged at debug level, so it never ends the timer loop or
            // the message handler.
            _logger.LogDebug(ex, "Error in catlet background update");
        }
    }

    public async void Receive(InstallationModeMessage message)
    {
        try
        {
            var was = _inInstallation;
            _inInstallation = message.ActiveInstallation;

            // Rescans only when the flag goes from active to inactive, that is, was true and now
            // false; every other combination returns.
            if(!was || _inInstallation)
                return;

            //rescan after installation stopped
            await UpdateCatlets(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error in catlet background update");
        }
    }
}
