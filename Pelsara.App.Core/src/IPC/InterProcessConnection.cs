/*
 * Wraps one connected pipe stream as a request/reply channel that exchanges newline-framed JSON
 * envelopes. Init must succeed before requests are sent: it writes INIT and expects SEND back.
 * Each SendAndWaitReplyAsync writes one envelope, waits for the peer to drain it, then reads one
 * line. It maps that line to the typed payload, throws an IOException for an error envelope, or
 * returns default otherwise.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.IPC;

public class InterProcessConnection : IInterProcessConnection, IAsyncDisposable
{
    private readonly NamedPipeServerStream _pipeStream;
    private readonly ILogger _logger;

    public InterProcessConnection(NamedPipeServerStream pipeStream, ILogger logger, string id)
    {
        _pipeStream = pipeStream;
        _logger = logger;
        Id = id;
    }

    public void Dispose()
    {
        _pipeStream.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await _pipeStream.DisposeAsync();
    }
    /// <summary>
    /// Returns default in three cases: the peer closes the stream, the reply names a different
    /// response, or the payload fails to deserialize.
    /// </summary>
    public async ValueTask<TOut> SendAndWaitReplyAsync<TIn, TOut>(string requestName, string expectedResponse, TIn request, CancellationToken cancellation)
    {
        _logger.LogTrace("Sending request {requestName}", requestName);

        var requestMessage = JsonSerializer.Serialize(new MessageEnvelope
        {
            Message = requestName,
            Data = JsonSerializer.SerializeToElement(request)
        }
        );

        using var writeCts = new CancellationTokenSource(5000);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            writeCts.Token, cancellation);

        // A fresh writer and reader wrap the same stream on each call. leaveOpen lets each one be
        // closed without closing the pipe, and AutoFlush pushes the line out at once.
        await using var writer = new StreamWriter(_pipeStream, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(requestMessage).WaitAsync(cts.Token);
        // The blocking WaitForPipeDrain below runs on a pool thread. Its token only prevents it
        // from starting, so once started it waits until the peer has read the data.
        writer.Close();

        // flush the pipe
        await Task.Run(_pipeStream.WaitForPipeDrain, cancellation);

        _logger.LogTrace("Waiting for server response");
        using var reader = new StreamReader(_pipeStream, leaveOpen: true);

        string? response = await reader.ReadLineAsync(cancellation);
        reader.Close();

        if (response is null) 
            return default!;

        var envelope = JsonSerializer.Deserialize<MessageEnvelope>(response);
        var envelopeName = envelope?.Message ?? "";

        _logger.LogTrace("Deserialized server response type: {response}", envelope?.Message);

        // An error envelope becomes an IOException carrying the peer's message, which is null if
        // the error payload did not parse.
        if (envelopeName == PipeResponseNames.Error)
        {
            var error = PipeMessages.ReadMessage<ErrorResponse>(envelope!);
            _logger.LogError("Error response {error}", error?.Error);
            throw new IOException(error?.Error);
        }


        if (envelope?.Message == expectedResponse)
        {
            var res = PipeMessages.ReadMessage<TOut>(envelope);
            _logger.LogTrace("Received expected response: {@response}", res);
            return res!;
        }
        _logger.LogError("Unexpected response {response} - expected {expected}", envelopeName, expectedResponse);
        return default!;
    }

    public bool IsConnected => _pipeStream.IsConnected;

    public string Id { get; }

    /// <summary>
    /// Timeouts and transport failures are caught and reported as false, so callers see only
    /// whether the peer answered SEND.
    /// </summary>
    public async ValueTask<bool> Init(CancellationToken cancellationToken)
    {
        using var initCts = new CancellationTokenSource(5000);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            initCts.Token, cancellationToken);


        try
        {
            await using var writer = new StreamWriter(_pipeStream, leaveOpen: true)
            {
                AutoFlush = true
            };

            // INIT and SEND are plain text lines, not JSON envelopes.
            await writer.WriteLineAsync("INIT").WaitAsync(cts.Token);
            writer.Close();

            await Task.Run(_pipeStream.WaitForPipeDrain, cts.Token);

            using var reader = new StreamReader(_pipeStream, leaveOpen:true);
            var response = await reader.ReadLineAsync(initCts.Token);
            reader.Close();

            return response == "SEND";
        
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Error initializing connection");
            return false;
        }
    }
}
