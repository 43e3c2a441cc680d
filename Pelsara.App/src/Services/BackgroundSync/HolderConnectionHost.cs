/*
 * Runs the holder connection's loop for the host's lifetime: StartAsync starts it on a private
 * token without waiting for it, and StopAsync cancels that token and waits for the loop to end.
 */
using Pelsara.App.Rpc;
using Microsoft.Extensions.Hosting;

namespace Pelsara.App.Services.BackgroundSync;

public sealed class HolderConnectionHost(IHolderConnection connection) : IHostedService
{
    private readonly IHolderConnection _connection = connection;
    private readonly CancellationTokenSource _cts = new();
    private Task? _runTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _runTask = _connection.RunAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _cts.CancelAsync();
        if (_runTask is not null)
        {
            try
            {
                // Any exception from the finished loop, including the expected cancellation, is
                // swallowed so that host shutdown always completes.
                await _runTask;
            }
            catch
            {
            }
        }
    }
}
