/*
 * Hands out pipe connections to a per-user server process, reusing idle ones from a queue before
 * creating new ones. A new connection is set up in reverse. This side creates a uniquely named
 * pipe server, connects as a client to the server's well-known inbox pipe to send that name, then
 * waits for a peer to connect back and runs the INIT handshake. Callers return connections through
 * ReleaseConnection, which requeues live ones, and Dispose closes whatever is still queued.
 * IsServerAlive treats the existence of a per-user named mutex as the server being up.
 */
using Pelsara.App.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Pelsara.App.IPC;

public class InterProcessConnectionPool : IInterProcessConnectionPool, IDisposable
{
    private readonly ILogger _logger;
    private readonly UserInfo _userInfo;
    private readonly PackageInfo _packageInfo;
    /// <summary>
    /// Holds only idle connections; connections handed to callers are not tracked until they are
    /// released.
    /// </summary>
    private readonly ConcurrentQueue<IInterProcessConnection> _pool = new();
    private const int MaxConnections = 10;
    /// <summary>
    /// Allows one creation at a time, so the limit check and the opening of a new connection are
    /// not interleaved with other creators.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1); // Semaphore to control new connection creation

    public InterProcessConnectionPool(ILogger log, UserInfo userInfo, PackageInfo packageInfo)
    {
        _logger = log;
        _userInfo = userInfo;
        _packageInfo = packageInfo;
    }
    public async ValueTask<IInterProcessConnection> OpenConnection(CancellationToken cancellationToken)
    {
        // Only one pooled connection is tried. If it is disconnected or fails the repeated INIT
        // handshake, it is disposed and a new connection is created instead.
        if (_pool.TryDequeue(out var connection))
        {
            var result = connection.IsConnected
                         && await connection.Init(cancellationToken);
            if (result)
            {
                _logger.LogTrace("Reusing connection {id}", connection.Id);
                return connection;
            }
            _logger.LogTrace("Pooled connection {id} has disconnected. Disposing.", connection.Id);
            connection.Dispose();
        }
        await _semaphore.WaitAsync(cancellationToken); // Wait to ensure we create only within the allowed limit
        try
        {
            // The limit below counts only idle connections still in the queue, not ones currently
            // held by callers.
            _logger.LogTrace("Opening new connection");
            // Recheck the pool to avoid overfilling
            if (_pool.Count < MaxConnections)
            {
                return await OpenNewConnection(cancellationToken);
            }
            throw new InvalidOperationException("Max connections reached.");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async ValueTask<IInterProcessConnection> OpenNewConnection(CancellationToken cancellationToken)
    {
        var userSid = _userInfo.Sid ?? throw new InvalidOperationException("User id missing");
        // The inbox name depends on the package family and the user's SID, while the reply pipe
        // gets a fresh GUID name for each connection.
        var serverPipeName = $"pelsara-app-bg/{_packageInfo.PackageFamily}/{userSid}/in";
        var clientPipeName = Guid.NewGuid().ToString();
        // The ACL's only allow rule grants full control to that user's SID.
        var ps = new PipeSecurity();

        var sidIdentifier = new SecurityIdentifier(userSid);

        ps.AddAccessRule(new PipeAccessRule(
            sidIdentifier,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Checked before the pipe is created, so a missing server fails immediately instead of
        // running into the connect timeouts.
        if (!IsServerAlive())
        {
            throw new InvalidOperationException("Server is not alive.");
        }

        // Create server-side pipe stream (reserved before sending client id)
        var clientSideServerPipe = NamedPipeServerStreamAcl.Create(
            clientPipeName,
            direction: PipeDirection.InOut, maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Message,
            options: PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: ps);

        // FirstPipeInstance with a single allowed instance makes creation above fail if a pipe of
        // that name already exists, so the GUID name is held exclusively before it is sent.
        try
        {
            _logger.LogTrace("Connection {id}: requesting server client", clientPipeName);
            // Send client pipe name to the server (this triggers the server)
            await using var sendIdPipe = new NamedPipeClientStream(".", serverPipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // Waits up to 10 seconds for the server's inbox pipe to accept the connection.
            await sendIdPipe.ConnectAsync(10000, cancellationToken);

            await using (var writer = new StreamWriter(sendIdPipe, Encoding.UTF8, 1024, leaveOpen: true)
            {
                AutoFlush = true
            })
            {
                // The GUID line is the whole message on the inbox pipe; the code then waits for a
                // peer to connect to that name.
                await writer.WriteLineAsync(clientPipeName);
                writer.Close();
            }

            // Use cancellation token for both starting the server and waiting for the client connection

            using var timeoutCts = new CancellationTokenSource(10000); // Custom 10 seconds timeout
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
            try
            {
                _logger.LogTrace("Connection {id}: waiting for server to connect", clientPipeName);
                // A separate 10-second timer, linked with the caller's token, bounds this wait.
                await clientSideServerPipe.WaitForConnectionAsync(cts.Token);
                _logger.LogTrace("Connection {id}: server connected", clientPipeName);

                var connection = new InterProcessConnection(clientSideServerPipe, _logger, clientPipeName);

                // A connection that fails INIT is not returned; the catch below disposes its pipe.
                if (!await connection.Init(cancellationToken))
                    throw new InvalidOperationException($"Connection {clientPipeName}: INIT handshake failed");
                return connection;
            }
            catch (OperationCanceledException)
            {
                // Separates the internal timer from caller cancellation: only expiry of the timer
                // is turned into a TimeoutException.
                if (timeoutCts.IsCancellationRequested)
                {
                    throw new TimeoutException($"Connection {clientPipeName}: Timeout waiting for connection from server");
                }
                throw; // Re-throw the original OperationCanceledException if cancellationToken triggered it
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed INIT, disposes the reply pipe before rethrowing,
            // because that pipe is never returned to a caller.
            _logger.LogError(ex, "Error opening new connection");
            try
            {
                await clientSideServerPipe.DisposeAsync();
            }
            catch
            {
                // ignored
            }
            throw;
        }
    }

    public bool IsServerAlive()
    {
        // The mutex name is the inbox pipe name without its trailing segment. The handle is
        // released immediately because only existence matters.
        var open = Mutex.TryOpenExisting($"pelsara-app-bg/{_packageInfo.PackageFamily}/{_userInfo.Sid}",
            out var mutex);
        mutex?.Dispose();
        return open;
    }

    public void ReleaseConnection(IInterProcessConnection connection)
    {
        // A disconnected connection is disposed rather than queued; queued connections are
        // rechecked and handshaked again when reused.
        if (connection.IsConnected)
        {
            _logger.LogTrace("Pooling connection {id}", connection.Id);
            _pool.Enqueue(connection);
        }
        else
        {
            connection.Dispose();
        }
    }
    public void Dispose()
    {
        // Only idle queued connections are disposed here; connections still held by callers stay
        // open.
        while (_pool.TryDequeue(out var connection))
        {
            connection.Dispose();
        }
    }
}
