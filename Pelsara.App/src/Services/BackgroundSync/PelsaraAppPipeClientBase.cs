/*
 * Borrows a pooled connection for each request, forwards the typed request and waits for the typed
 * reply on it, and returns the connection to the pool in a finally block whether the call succeeds
 * or throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.IPC;

namespace Pelsara.App.Services.BackgroundSync;

public class PelsaraAppPipeClientBase
{
    private readonly IInterProcessConnectionPool _connectionPool;

    public PelsaraAppPipeClientBase(IInterProcessConnectionPool connectionPool)
    {
        _connectionPool = connectionPool;
    }

    public async Task<TOut> SendAndWaitReplyAsync<TIn, TOut> 
        (string requestName, string expectedResponse, TIn request, CancellationToken cancellation)
    {
        var connection = await _connectionPool.OpenConnection(cancellation);

        try
        {
            return await connection.SendAndWaitReplyAsync<TIn, TOut>(requestName
                , expectedResponse, request, cancellation);
        }
        catch (Exception)
        {
            // A connection whose call threw is disposed here before the finally block releases it,
            // and the original exception is rethrown unchanged.
            connection.Dispose();
            throw;
        }
        finally
        {
            _connectionPool.ReleaseConnection(connection);
        }
    }  
}
