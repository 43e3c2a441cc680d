/*
 * Keeps per-credentials lists of compute operations by polling the compute service and announces
 * each change through the messenger. The outer service lazily creates one MonitoringContext per
 * credentials key and forwards track, refresh, forget and query calls to it. Each context holds
 * three atomic collections: ids still being polled, pending operations and completed operations. A
 * timer polls every tracked id and runs only while something is tracked. On-demand refreshes share
 * a one-slot semaphore with that timer, so the two never send requests at the same time.
 * RefreshOperation only has an effect for ids that TrackOperation has already registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.ClientRuntime.Configuration;
using LanguageExt;
using Microsoft.Extensions.Logging;
using static LanguageExt.Prelude;
using static ListExtensions;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

public class OperationMonitorService : IOperationMonitorService, IDisposable
{
    /// <summary>
    /// Keyed by credentials (connection) key. Entries are added only by TrackOperation and removed
    /// only when Dispose clears the whole map.
    /// </summary>
    private readonly ConcurrentDictionary<string, MonitoringContext> _monitoringContexts;
    private IPelsaraConfigurationReaderService _configurationReader;
    private IEnvironment _environment;
    private IMessenger _messenger;
    private ILogger<OperationMonitorService> _logger;
    /// <summary>
    /// Used as both the first delay and the period of each context's polling timer, so a newly
    /// tracked operation is first polled about 2 seconds after tracking starts.
    /// </summary>
    private const int TrackingDelaySeconds = 2;

    public OperationMonitorService(
        IPelsaraConfigurationReaderService configurationReader,
        IEnvironment environment,
        IMessenger messenger,
        ILogger<OperationMonitorService> logger)
    {
        _configurationReader = configurationReader;
        _environment = environment;
        _messenger = messenger;
        _logger = logger;
        _monitoringContexts = new ConcurrentDictionary<string, MonitoringContext>();
    }


    /// <summary>
    /// ConcurrentDictionary.GetOrAdd may run the factory more than once under a race and keep only
    /// one result. A context that is built but not stored never starts a timer, because the timer
    /// is created only in MonitoringContext.TrackOperation.
    /// </summary>
    public void TrackOperation(string operationId, string credentialsId)
    {
        _monitoringContexts
            .GetOrAdd(credentialsId, id => new MonitoringContext(id, _configurationReader, _environment,
                _logger, _messenger))
            .TrackOperation(operationId);
    }

    /// <summary>
    /// Does nothing when no context exists for the key. The context also ignores ids it is not
    /// tracking.
    /// </summary>
    public void RefreshOperation(string operationId, string credentialsId)
    {
        if (_monitoringContexts.TryGetValue(credentialsId, out var ctx))
        {
            ctx.RefreshOperation(operationId);
        }
    }

    /// <summary>
    /// Unknown keys are ignored. Within a context, forgetting stops polling and drops the pending
    /// entry, but keeps any completed entry.
    /// </summary>
    public void ForgetOperation(string operationId, string credentialsId)
    {
        if (_monitoringContexts.TryGetValue(credentialsId, out var ctx))
        {
            ctx.ForgetOperation(operationId);
        }
    }

    /// <summary>
    /// Builds a one-off client the same way GetClientsFactory does and returns without doing
    /// anything if the key has no credentials. Exceptions from CancelAsync reach the caller, and in
    /// that case no refresh is triggered.
    /// </summary>
    public async Task CancelOperation(string operationId, string credentialsId)
    {
        var credentials = _configurationReader.GetCredentialsByConnectionKey(credentialsId);
        if (credentials == null)
            return;

        var options = new PelsaraComputeClientOptions(
            credentials,
            PelsaraComputeClientOptions.ServiceVersion.V1_0
        );

        // Enable distributed tracing to propagate trace context (traceparent header)
        options.Diagnostics.IsDistributedTracingEnabled = true;

        // Enable request/response logging for debugging
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpoints = new EndpointLookup(_environment);
        var endpoint = endpoints.GetEndpoint("compute", credentials.Configuration);

        var factory = new ComputeClientsFactory(options, endpoint);
        var opsClient = factory.CreateOperationsClient();

        await opsClient.CancelAsync(operationId);
        // Polls the cancelled operation right away so its new status reaches subscribers without
        // waiting for the next timer tick. This only has an effect if the operation is still
        // tracked.
        RefreshOperation(operationId, credentialsId);
    }

    /// <summary>
    /// Stops every context's timer and then empties the map, so later queries return empty
    /// collections and a later TrackOperation starts a new context.
    /// </summary>
    public void Dispose()
    {
        foreach (var kvp in _monitoringContexts)
        {
            kvp.Value.Dispose();
        }

        _monitoringContexts.Clear();
    }

    /// <summary>
    /// Returns a copy taken when the call is made. Unknown keys give an empty collection instead of
    /// null.
    /// </summary>
    public IReadOnlyCollection<ComputeOperation> GetPendingOperations(string clientId)
    {
        if (_monitoringContexts.TryGetValue(clientId, out var ctx))
        {
            return ctx.PendingOperations;
        }

        return [];
    }

    /// <summary>
    /// Completed entries stay here until ClearCompletedOperations is called. Polling never removes
    /// them.
    /// </summary>
    public IReadOnlyCollection<ComputeOperation> GetCompletedOperations(string clientId)
    {
        if (_monitoringContexts.TryGetValue(clientId, out var ctx))
        {
            return ctx.CompletedOperations;
        }

        return [];
    }

    public void ClearCompletedOperations(string clientId)
    {
        if (_monitoringContexts.TryGetValue(clientId, out var ctx))
        {
            ctx.ClearCompletedOperations();
        }
    }


    /// <summary>
    /// Holds all polling state for a single credentials key. Every status change is published as a
    /// message that carries that key.
    /// </summary>
    private class MonitoringContext : IDisposable
    {
        /// <summary>
        /// Pending holds operations that were seen with at least one task and have not yet been
        /// moved to completed. Completed holds operations that reached Completed, Failed or
        /// Cancelled.
        /// </summary>
        private readonly AtomHashMap<string, ComputeOperation> _pendingOperations;
        private readonly AtomHashMap<string, ComputeOperation> _completedOperations;
        /// <summary>
        /// The set of ids that are still polled. It can contain ids that are not in pending yet,
        /// for example operations the server reports with no tasks.
        /// </summary>
        private readonly Atom<LanguageExt.HashSet<string>> _trackedOperations;
        /// <summary>
        /// Null whenever nothing is tracked. It is created and disposed only while _timerLock is
        /// held.
        /// </summary>
        private Timer? _trackingTimer;
        private readonly object _timerLock;

        // Serializes all compute polling (periodic tick and the per-operation nudges from
        // RefreshOperation) so they can never hit the REST API concurrently.
        private readonly SemaphoreSlim _pollGate;
        /// <summary>
        /// The credentials key. Credentials are looked up again with it on every poll.
        /// </summary>
        private string _clientId;
        private IPelsaraConfigurationReaderService _configurationReader;
        private IEnvironment _environment;
        private ILogger _logger;
        private IMessenger _messenger;

        public MonitoringContext(
            string clientId,
            IPelsaraConfigurationReaderService configurationReader,
            IEnvironment environment,
            ILogger logger,
            IMessenger messenger)
        {
            _clientId = clientId;
            _configurationReader = configurationReader;
            _environment = environment;
            _logger = logger;
            _messenger = messenger;
            _pendingOperations = LanguageExt.AtomHashMap<string, ComputeOperation>.Empty;
            _completedOperations = LanguageExt.AtomHashMap<string, ComputeOperation>.Empty;
            _trackedOperations = Atom(LanguageExt.HashSet<string>.Empty);
            _timerLock = new object();
            _pollGate = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// ToList copies the values, so callers get a snapshot that later polls do not change.
        /// </summary>
        public IReadOnlyCollection<ComputeOperation> PendingOperations => _pendingOperations.Values.ToList();

        public IReadOnlyCollection<ComputeOperation> CompletedOperations => _completedOperations.Values.ToList();

        /// <summary>
        /// Only the completed bucket is cleared. Pending and tracked ids are left as they are.
        /// </summary>
        public void ClearCompletedOperations()
        {
            _completedOperations.Clear();
            _messenger.Send(new CompletedOperationsChanged(_clientId));
        }

        public void TrackOperation(string operationId)
        {
            // Set inside the Swap to record whether this call added the id. For a duplicate the
            // method returns early and leaves the timer alone.
            var wasAdded = false;

            _trackedOperations.Swap(t =>
            {
                if (t.Contains(operationId))
                {
                    _logger.LogDebug("Operation {OperationId} is already being tracked", operationId);
                    return t;
                }

                wasAdded = true;

                return t.Add(operationId);
            });

            if (!wasAdded) return;

            // The timer is created only when none exists, so all tracked operations share one
            // timer. The lock matches the stop logic in the poll methods and Dispose, so starting
            // and stopping cannot interleave.
            lock (_timerLock)
            {
                _trackingTimer ??= new Timer(TrackingMonitoringCallback, null, TimeSpan.FromSeconds(TrackingDelaySeconds),
                    TimeSpan.FromSeconds(TrackingDelaySeconds));
            }

            _logger.LogInformation("Tracking operation {OperationId}", operationId);
        }

        /// <summary>
        /// Removing the id first means any poll that is running skips it once its response arrives.
        /// A PendingOperationsChanged message is sent only if a pending entry was actually removed.
        /// </summary>
        public void ForgetOperation(string operationId)
        {
            _trackedOperations.Swap(t => t.Remove(operationId));

            if (!_pendingOperations.ContainsKey(operationId)) return;

            _pendingOperations.Remove(operationId);
            _messenger.Send(new PendingOperationsChanged(_clientId));
        }

        /// <summary>
        /// This is async void, so callers cannot observe failures. Every exception is therefore
        /// caught and logged at debug level. Untracked ids and missing credentials return before
        /// any request is made.
        /// </summary>
        public async void RefreshOperation(string operationId)
        {
            try
            {
                if (!_trackedOperations.Value.Contains(operationId)) return;

                var operationClient = GetClientsFactory()?.CreateOperationsClient();

                if (operationClient == null)
                    return;

                // Serialize with the periodic batch poll rather than running side by side with it.
                await _pollGate.WaitAsync();
                try
                {
                    await CheckOperation(operationClient, operationId);
                }
                finally
                {
                    _pollGate.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to refresh operation {operationId}", operationId);
            }
        }

        /// <summary>
        /// Polls a single operation once and routes its status through the same tracked/pending/
        /// completed buckets as the periodic batch poll (<see cref="CheckTrackedOperations"/>).
        /// </summary>
        private async Task CheckOperation(OperationsClient client, string opId)
        {
            try
            {
                _logger.LogDebug("Refreshing tracked operation {opId}", opId);
                var operation = (await client.GetAsync(opId, null, "tasks,resources,logs")).Value;

                // Checked again after the await because ForgetOperation or another poll may have
                // untracked the id while the request was in flight.
                if (!_trackedOperations.Value.Contains(opId)) return;

                // An operation with no tasks stays tracked but is not added to pending. The next
                // poll checks it again.
                if (operation.Tasks.Count == 0)
                {
                    _logger.LogTrace("OperationId {operationId}: no tasks, defer tracking check", operation.Id);
                    return;
                }

                var pendingOp = CreateComputeOperation(operation, _clientId);
                // Keeps the CreatedAt of the existing entry. If the first poll stored creation
                // time T, every later update keeps T even when CreateComputeOperation fell back to
                // the current time.
                _pendingOperations.AddOrUpdate(opId, existing => pendingOp with { CreatedAt = existing.CreatedAt },
                    () => pendingOp);

                _messenger.Send(new PendingOperationsChanged(_clientId));

                var completedOperationsChanged = false;
                // Unlike the batch poll, this path adds the operation to pending before moving it
                // to completed, so subscribers see two PendingOperationsChanged messages for a
                // finished operation.
                if (operation.Status == OperationStatus.Completed
                    || operation.Status == OperationStatus.Failed
                    || operation.Status == OperationStatus.Cancelled)
                {
                    _pendingOperations.Remove(opId);
                    _completedOperations.AddOrUpdate(opId, _ => pendingOp, () => pendingOp);
                    _trackedOperations.Swap(t => t.Remove(opId));

                    _messenger.Send(new PendingOperationsChanged(_clientId));
                    // The success flag is true only for Completed. Failed and Cancelled both
                    // report false.
                    _messenger.Send(new OperationCompleted(pendingOp, operation.Status == OperationStatus.Completed));

                    completedOperationsChanged = true;

                    // Stop the periodic timer once nothing is tracked.
                    lock (_timerLock)
                    {
                        // The timer stops only if this was the last tracked id. Otherwise it keeps
                        // running for the remaining ones.
                        if (_trackedOperations.Value.Length == 0)
                        {
                            _trackingTimer?.Dispose();
                            _trackingTimer = null;
                        }
                    }
                }

                if (completedOperationsChanged)
                {
                    _messenger.Send(new CompletedOperationsChanged(_clientId));
                }
            }
            // The operation no longer exists server-side. Re-polling it would 404 forever,
            // so drop it from tracking.
            catch (Azure.RequestFailedException ex) when (ex.Status == 404)
            {
                // Removes the id from tracking and from pending, which stops the repeated 404
                // responses.
                DropMissingOperation(opId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "failed to refresh operation {operationId}", opId);
            }
        }

        /// <summary>
        /// Goes through ForgetOperation so that a pending entry is also removed and subscribers are
        /// notified.
        /// </summary>
        private void DropMissingOperation(string opId)
        {
            _logger.LogDebug("Operation {operationId} no longer exists - dropping it", opId);
            ForgetOperation(opId);
        }

        /// <summary>
        /// Returns null when the key no longer resolves to credentials. A new factory is built on
        /// each call, so changed credentials take effect on the next poll.
        /// </summary>
        private ComputeClientsFactory? GetClientsFactory()
        {
            var credentials = _configurationReader.GetCredentialsByConnectionKey(_clientId);
            if (credentials == null)
                return null;

            var options = new PelsaraComputeClientOptions(
                credentials,
                PelsaraComputeClientOptions.ServiceVersion.V1_0
            );

            // Enable distributed tracing to propagate trace context (traceparent header)
            options.Diagnostics.IsDistributedTracingEnabled = true;

            // Enable request/response logging for debugging
            options.Diagnostics.IsLoggingEnabled = true;
            options.Diagnostics.IsLoggingContentEnabled = true;
            options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

            var endpoints = new EndpointLookup(_environment);
            var endpoint = endpoints.GetEndpoint("compute", credentials.Configuration);
            return new ComputeClientsFactory(options, endpoint);
        }

        private async void TrackingMonitoringCallback(object? state)
        {
            // Skip this tick rather than queue up a backlog if a manual nudge is already polling.
            if (!await _pollGate.WaitAsync(0)) return;
            try
            {
                // Elapsed time is logged only for polls that finish without an exception.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    var factory = GetClientsFactory();
                    if (factory == null)
                    {
                        _logger.LogDebug("No client factory available, skipping operation check");
                        return;
                    }

                    var operationsClient = factory.CreateOperationsClient();

                    await CheckTrackedOperations(operationsClient);

                    sw.Stop();
                    _logger.LogInformation("Tracking check completed in {ElapsedMs}ms", sw.ElapsedMilliseconds);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error checking operations");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in tracking monitoring timer callback");
            }
            finally
            {
                // Reached only after the gate was acquired, because the early return happens
                // before the try block. Every acquire is therefore released exactly once.
                _pollGate.Release();
            }
        }

        /// <summary>
        /// Works from a snapshot of the tracked set taken at the start, so ids tracked during the
        /// loop wait for the next tick. Operations are requested one after another, never in
        /// parallel.
        /// </summary>
        private async Task CheckTrackedOperations(OperationsClient operationsClient)
        {
            var trackedOperations = _trackedOperations.Value;
            var removedPending = new List<ComputeOperation>();
            foreach (var opId in trackedOperations)
            {
                try
                {
                    _logger.LogDebug("Updating tracked operation {opId}", opId);

                    var operationResponse =
                        await operationsClient.GetAsync(opId, null, "tasks,resources,logs");
                    var freshOperation = operationResponse.Value;

                    // ForgetOperation may have run while the request was awaited. The fresh result
                    // is then discarded.
                    if (!_trackedOperations.Value.Contains(opId))
                        //remove called while refreshing
                        continue;

                    if (freshOperation.Tasks.Count == 0)
                    {
                        _logger.LogTrace("OperationId {operationId}: no tasks, defer tracking check",
                            freshOperation.Id);
                        continue;
                    }

                    // The terminal-status check below applies only to operations not yet in
                    // pending.
                    var alreadyPending = _pendingOperations.ContainsKey(freshOperation.Id);


                    var pendingOp = CreateComputeOperation(freshOperation, _clientId);

                    if (!alreadyPending)
                    {
                        // The three checks together mean "status is Completed, Failed or
                        // Cancelled". Any one of them marks the operation to be ignored.
                        var ignore = false;

                        if (freshOperation.Status == OperationStatus.Failed)
                        {
                            _logger.LogTrace("OperationId {operationId}: status {status} - ignoring operation",
                                opId, freshOperation.Status);
                            ignore = true;
                        }

                        if (freshOperation.Status == OperationStatus.Completed)
                        {
                            _logger.LogTrace("OperationId {operationId}: status {status} - ignoring operation",
                                opId, freshOperation.Status);
                            ignore = true;
                        }

                        if (freshOperation.Status == OperationStatus.Cancelled)
                        {
                            _logger.LogTrace("OperationId {operationId}: status {status} - ignoring operation",
                                opId, freshOperation.Status);
                            ignore = true;
                        }

                        if (ignore)
                        {
                            // Untracked immediately. It is still added to removedPending so that
                            // it reaches the completed bucket and raises OperationCompleted.
                            _trackedOperations.Swap(t => t.Remove(freshOperation.Id));
                            removedPending.Add(pendingOp);
                            continue;
                        }
                    }

                    // Updates the entry even when the new status is terminal. The filter after the
                    // loop then moves it out of pending.
                    _pendingOperations.AddOrUpdate(opId,
                        existing => pendingOp with { CreatedAt = existing.CreatedAt },
                        () => pendingOp);

                    // One notification is sent per successfully polled operation, so a tick with
                    // three active operations sends three messages.
                    _messenger.Send(new PendingOperationsChanged(_clientId));
                }
                // The operation no longer exists server-side (404). Re-polling it each tick would 404
                // forever, so drop it from tracking instead of logging it as a generic failure every cycle.
                catch (Azure.RequestFailedException ex) when (ex.Status == 404)
                {
                    // Also catches 404s for operations that are already pending, and removes them
                    // without adding a completed entry.
                    DropMissingOperation(opId);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "failed to refresh operation {operationId}", opId);
                }
            }

            //lets check if there are completed ops to move
            var completedOps = _pendingOperations.Filter(x =>
                x.Status == OperationStatus.Completed.ToString()
                || x.Status == OperationStatus.Failed.ToString()
                || x.Status == OperationStatus.Cancelled.ToString());

            // Merges both sources. If operation A in pending turned Completed and operation B was
            // first seen Failed, completedOps holds both and both are moved below.
            completedOps.AddRange(removedPending.ToDictionary(t => t.Id, t => t));
            if (completedOps.Length > 0)
            {
                // Untracking again here covers operations that reached a terminal status while
                // already pending, because those were never untracked inside the loop.
                _pendingOperations.RemoveRange(completedOps.Keys);
                foreach (var completedOp in completedOps.Keys)
                {
                    _trackedOperations.Swap(t => t.Remove(completedOp));
                }

                _completedOperations.AddOrUpdateRange(completedOps);
                _messenger.Send(new PendingOperationsChanged(_clientId));

                // Each item is a key/value pair, and Item2 is the ComputeOperation. An
                // OperationCompleted message is sent for each one, with true only for Completed.
                completedOps.ToSeq().Iter(t =>
                {
                    _logger.LogTrace(
                        "OperationId {operationId}: status {status} - notify Operation completed",
                        t.Item2.Id, t.Item2.Status);

                    _messenger.Send(new OperationCompleted(t.Item2,
                        t.Item2.Status == OperationStatus.Completed.ToString()));
                });
            }

            // Stop the periodic timer once nothing is tracked.
            lock (_timerLock)
            {
                // Once the timer is stopped, the next TrackOperation on this context creates a new
                // one.
                if (_trackedOperations.Value.Length == 0)
                {
                    _trackingTimer?.Dispose();
                    _trackingTimer = null;
                    _logger.LogInformation("No operations left to track, stopping timer");
                }
            }
        }

        /// <summary>
        /// Converts a service operation into the app model. Resource types are matched by enum
        /// name, with unknown names becoming Other and a null resource list becoming empty. The
        /// message of the newest log entry is used, or an empty string if there is none.
        /// </summary>
        private static ComputeOperation CreateComputeOperation(Operation operation, string credentialsId)
        {
            var resources = (operation.Resources ?? System.Array.Empty<Pelsara.ComputeClient.Models.OperationResource>())
                .Map(x => new Models.OperationResource(
                        x.ResourceType.ToString() switch
                        {
                            nameof(Models.ComputeResourceType.Catlet) =>
                                Models.ComputeResourceType.Catlet,
                            nameof(Models.ComputeResourceType.Volume) =>
                                Models.ComputeResourceType.Volume,
                            nameof(Models.ComputeResourceType.CatletSpecification) =>
                                Models.ComputeResourceType.CatletSpecification,
                            _ =>
                                Models.ComputeResourceType.Other
                        }
                        , x.ResourceId
                    )
                ).ToArray();

            var latestLogEntry =
                operation.LogEntries?.Select(log => new Models.OperationLogEntry(log.Id, log.Message, log.Timestamp))
                    .OrderByDescending(x => x.Timestamp)
                    .FirstOrDefault();


            // Used only to fill in a missing end time. A finished operation without EndedAt gets
            // the current time, which is recomputed on each poll that rebuilds it.
            var isDone = operation.Status == OperationStatus.Completed
                         || operation.Status == OperationStatus.Failed
                         || operation.Status == OperationStatus.Cancelled;

            return new ComputeOperation(
                operation.Id,
                GetCatletOperation(operation),
                operation.Status.ToString(),
                operation.StatusMessage,
                resources,
                ExtractTaskInfo(operation),
                latestLogEntry?.Message ?? "",
                credentialsId,
                operation.Created ?? DateTimeOffset.Now,
                operation.EndedAt ?? (isDone ? DateTimeOffset.Now : null)
            );
        }

        /// <summary>
        /// Checks run in a fixed priority order. An operation whose tasks include both
        /// DeployCatletCommand and StartCatletCommand is classed as Create.
        /// </summary>
        private static CatletOperationType GetCatletOperation(Operation operation)
        {
            if (operation.Tasks.Any(x =>
                    x.Name == "CreateCatletCommand" ||
                    x.Name == "DeployCatletCommand" ||
                    x.Name == "DeployCatletSpecificationCommand"))
                return CatletOperationType.Create;

            if (operation.Tasks.Any(x =>
                    x.Name == "UpdateCatletCommand"))
                return CatletOperationType.Update;

            if (operation.Tasks.Any(x =>
                    x.Name == "DestroyCatletCommand"))
                return CatletOperationType.Delete;

            if (operation.Tasks.Any(x =>
                    x.Name == "StartCatletCommand"))
                return CatletOperationType.Start;

            if (operation.Tasks.Any(x =>
                    x.Name == "StopCatletCommand"))
                return CatletOperationType.Stop;

            return CatletOperationType.Other;
        }

        /// <summary>
        /// A null or empty task list gives an empty array. Otherwise each task becomes one entry,
        /// with its status stored as a string.
        /// </summary>
        private static OperationTaskInfo[] ExtractTaskInfo(Operation operation)
        {
            if (operation.Tasks == null || !operation.Tasks.Any())
                return [];

            return operation.Tasks.Select(task => new OperationTaskInfo(
                task.Id,
                task.Name,
                task.DisplayName,
                task.Progress,
                task.Status.ToString(),
                task.ParentTaskId
            )).ToArray();
        }

        /// <summary>
        /// Only stops the timer under the lock. The collections and the gate stay usable, and a
        /// later TrackOperation would start a new timer.
        /// </summary>
        public void Dispose()
        {
            lock (_timerLock)
            {
                _trackingTimer?.Dispose();
                _trackingTimer = null;
            }
        }
    }
}
