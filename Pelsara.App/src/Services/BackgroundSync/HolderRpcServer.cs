/*
 * Accepts foreground connections on a per-user named pipe once a named mutex shows that no other
 * holder is running. Each accepted stream is handed to its own JSON-RPC session task. In that
 * session, a HolderRpcTarget's register callback adds the client's callback proxy to the
 * broadcaster, and the session is removed from the broadcaster when it ends. Repeated accept
 * failures are slowed with delays, and after more than 100 in a row the server asks the
 * application to shut down.
 */
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Replication;
using Pelsara.App.Rpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelsara.App.Services.BackgroundSync;

/// <summary>
/// Runs in the holder: accepts foreground instance connections on the holder
/// named pipe and serves the <see cref="IHolderRpc"/> surface, one
/// <see cref="HolderRpcTarget"/> per connection.
/// </summary>
public sealed class HolderRpcServer(
    IMessenger messenger,
    UserInfo userInfo,
    PackageInfo packageInfo,
    ITopicRegistry registry,
    IProductInfoService productInfoService,
    IModulesInfoService modulesInfoService,
    ISystemInfoService systemInfoService,
    IOperationMonitorService operationMonitorService,
    IPelsaraConfigurationReaderService configurationReader,
    OperationsTopicPublisher operationsPublisher,
    IHolderBroadcaster broadcaster,
    ILogger<HolderRpcServer> logger)
    : BackgroundService
{
    private readonly IMessenger _messenger = messenger;
    private readonly UserInfo _userInfo = userInfo;
    private readonly PackageInfo _packageInfo = packageInfo;
    private readonly ITopicRegistry _registry = registry;
    private readonly IProductInfoService _productInfoService = productInfoService;
    private readonly IModulesInfoService _modulesInfoService = modulesInfoService;
    private readonly ISystemInfoService _systemInfoService = systemInfoService;
    private readonly IOperationMonitorService _operationMonitorService = operationMonitorService;
    private readonly IPelsaraConfigurationReaderService _configurationReader = configurationReader;
    private readonly OperationsTopicPublisher _operationsPublisher = operationsPublisher;
    private readonly IHolderBroadcaster _broadcaster = broadcaster;
    private readonly ILogger _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The SID is needed for the pipe's access rule, so a missing SID throws before any mutex
        // or pipe is created.
        var userSid = _userInfo.Sid ?? throw new InvalidOperationException("User id missing");

        // Only whether the named mutex already existed matters; it is never acquired, and keeping
        // the handle open until ExecuteAsync returns is what marks this holder as running.
        using var mutex = new Mutex(
            false,
            HolderEndpoint.MutexName(_packageInfo, _userInfo),
            out var createdNew);

        if (!createdNew)
        {
            _logger.LogError("Another holder instance is already running, exiting");
            _messenger.Send(new ApplicationMessage { Type = ApplicationMessageType.AppShutDown });
            return;
        }

        var pipeName = HolderEndpoint.PipeName(_packageInfo, _userInfo);
        // The pipe's ACL holds a single allow rule that grants full control to the current user's
        // SID.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(userSid),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        _logger.LogInformation("Starting holder RPC server on {pipeName}", pipeName);

        // consecutiveFailures resets after each accepted connection, and first stays true until a
        // pipe instance has been created.
        var consecutiveFailures = 0;
        var first = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                // FirstPipeInstance is requested until a creation succeeds, so creation fails if
                // another process already owns this pipe name; later instances must not set it
                // because this server owns earlier ones.
                var pipeOptions = PipeOptions.Asynchronous;
                if (first)
                {
                    pipeOptions |= PipeOptions.FirstPipeInstance;
                }

                // MaxAllowedServerInstances lets a new listening instance be created while earlier
                // accepted streams are still being served by their sessions.
                stream = NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    pipeOptions,
                    0,
                    0,
                    security);
                first = false;

                await stream.WaitForConnectionAsync(stoppingToken);
                consecutiveFailures = 0;

                // Ownership moves to the session: clearing stream keeps the catch blocks below
                // from disposing a stream that the session task now owns.
                var accepted = stream;
                stream = null;
                // The session is not awaited, so the loop can create the next listening instance
                // at once; the session's own errors are handled inside RunSessionAsync.
                _ = Task.Run(() => RunSessionAsync(accepted, stoppingToken), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                stream?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                stream?.Dispose();
                _logger.LogDebug(ex, "Error accepting holder connection");

                // Backoff trace: failures 1 to 10 retry at once, 11 to 50 wait 500 ms, and 51 or
                // more wait 1500 ms; the 101st failure waits 1500 ms, then logs, requests shutdown
                // and leaves the loop.
                consecutiveFailures++;
                if (consecutiveFailures > 50)
                    await Task.Delay(1500, stoppingToken);
                else if (consecutiveFailures > 10)
                    await Task.Delay(500, stoppingToken);

                if (consecutiveFailures > 100)
                {
                    _logger.LogError(ex, "Error running holder server. Giving up and exit.");
                    _messenger.Send(new ApplicationMessage
                    {
                        Type = ApplicationMessageType.AppShutDown
                    });
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Serves one connection until the peer disconnects or the host stops; await using disposes the
    /// stream, and finally removes the session id from the broadcaster whether or not it was ever
    /// added.
    /// </summary>
    private async Task RunSessionAsync(
        NamedPipeServerStream stream,
        CancellationToken stoppingToken)
    {
        var sessionId = Guid.NewGuid();
        try
        {
            await using (stream)
            {
                // Messages are framed with headers and serialized with System.Text.Json, so the
                // client end must use the same framing and formatter.
                var handler = new HeaderDelimitedMessageHandler(
                    stream, stream, new SystemTextJsonFormatter());

                using var rpc = new JsonRpc(handler);
                // The callback proxy lets the holder call into this client; it reaches the
                // broadcaster only through the register delegate below.
                var callback = rpc.Attach<IHolderClientCallback>();

                var target = new HolderRpcTarget(
                    _registry,
                    _productInfoService,
                    _modulesInfoService,
                    _systemInfoService,
                    _operationMonitorService,
                    _configurationReader,
                    _operationsPublisher,
                    _messenger,
                    _broadcaster,
                    () => _broadcaster.AddSession(sessionId, callback, rpc.Dispose),
                    _logger);

                // Local targets must be added before StartListening, so no request is read before
                // the handler exists.
                rpc.AddLocalRpcTarget<IHolderRpc>(target, null);
                rpc.StartListening();

                _logger.LogTrace("Holder client {id} connected", sessionId);

                // Completion finishes when the connection closes; WaitAsync lets host shutdown end
                // the wait early, which disposes rpc and then the stream on the way out.
                await rpc.Completion.WaitAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Holder session {id} ended with error", sessionId);
        }
        finally
        {
            _broadcaster.RemoveSession(sessionId);
            _logger.LogTrace("Holder client {id} disconnected", sessionId);
        }
    }
}
