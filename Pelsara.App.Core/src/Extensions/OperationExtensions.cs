/*
 * Polls the compute operations client until an operation reaches a terminal state, which is
 * Failed, Completed or Cancelled, checking every 500 ms. The generic overload delegates to the
 * Response<Operation> overload, reports failures through an optional callback, and unwraps the
 * typed result. Both loops return null only when cancellation is seen at the top of the loop; a
 * cancel during the wait throws from Task.Delay instead.
 */
using System.Text.Json;
using Azure;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Operation = Pelsara.ComputeClient.Models.Operation;

namespace Pelsara.App.Extensions;

public static class OperationExtensions
{
    public static async Task<TResult?> WaitForCompletionAsync<TResult>(
        this Response<Operation> operation, 
        OperationsClient operationsClient,
        CancellationToken cancellationToken = default,
        Action<Operation>? onError = null)
        where TResult : class
    {
        var completedOperation =  
            await operation.WaitForCompletionAsync(operationsClient, cancellationToken);

        // Only Failed triggers onError; a Cancelled operation or a null result from cancellation
        // returns default silently.
        if (completedOperation?.Status == OperationStatus.Failed)
            onError?.Invoke(completedOperation);

        // The result is cast with as, so a completed result of another type also yields null.
        return completedOperation?.Status == OperationStatus.Completed
            ? completedOperation.Result as TResult
            : default;
    }
    
    /// <summary>
    /// Waits for an operation to complete by its operation ID.
    /// </summary>
    /// <param name="operationsClient">The operations client.</param>
    /// <param name="operationId">The operation ID to wait for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The completed operation, or null if cancelled.</returns>
    public static async Task<Operation?> WaitForCompletionAsync(
        this OperationsClient operationsClient,
        string operationId,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var op = await operationsClient.GetAsync(
                operationId,
                cancellationToken: cancellationToken);

            // Any status other than these three is treated as still running and keeps the loop
            // going.
            if (op.Value.Status == OperationStatus.Failed ||
                op.Value.Status == OperationStatus.Completed ||
                op.Value.Status == OperationStatus.Cancelled)
            {
                return op.Value;
            }

            // The 500 ms interval is fixed, with no backoff or attempt limit, so the loop runs
            // until a terminal state or cancellation.
            await Task.Delay(500, cancellationToken);
        }

        return null;
    }

    public static async Task<Operation?> WaitForCompletionAsync(
        this Response<Operation> operation,
        OperationsClient operationsClient,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The status in the initial response is never checked, so at least one GetAsync call
            // is always made for the stored Id.
            var op = await operationsClient.GetAsync(
                operation.Value.Id,
                cancellationToken: cancellationToken);
            if (op.Value.Status == OperationStatus.Failed ||
                op.Value.Status == OperationStatus.Completed ||
                op.Value.Status == OperationStatus.Cancelled)
            {
                return op.Value;
        }

            await Task.Delay(500 /* ms */, cancellationToken);
        }

        return null;
    }
}
