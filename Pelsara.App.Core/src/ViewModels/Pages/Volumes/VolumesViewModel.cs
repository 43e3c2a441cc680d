/*
 * Backs the volumes page: it keeps the list of virtual disks, builds a JSON-ready snapshot of the
 * page for the view, routes string commands from the view, and tracks the disk deletions it
 * starts. Disks come from the virtual disk reader service, first in LoadResourcesAsync and then
 * whenever a VirtualDisksChanged message reports that loading has finished. A deletion runs in
 * steps: the delete command brings up a confirmation dialog, and the confirmed message starts one
 * operation per disk. Each started operation is recorded by its operation id until an
 * OperationCompleted message removes it, and failures are kept until the next refresh. Both
 * tracking collections are shared between message handlers and the snapshot builder, so they are
 * concurrent collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Microsoft.Extensions.Logging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.ViewModels.Pages.Volumes;

public class VolumesViewModel : PelsaraResourceViewModelBase<ObservableVirtualDisk>,
    IRecipient<VirtualDisksChanged>, IRecipient<OperationCompleted>,
    IRecipient<DeleteVirtualDisksConfirmedMessage>
{
    private readonly IVirtualDiskReaderService _virtualDiskReaderService;
    private readonly ICatletReaderService _catletReaderService;
    private readonly IVolumeOperationService _volumeOperationService;
    private readonly IViewModelFactory _viewModelFactory;
    /// <summary>
    /// Receive(OperationCompleted) appends failed, non-cancelled operations here, and only the
    /// "refresh" command clears them.
    /// </summary>
    private readonly ConcurrentBag<VolumeOperation> _failedOperations = [];
    /// <summary>
    /// Maps an operation id to the disk it deletes. FilterPendingOperations also uses its keys to
    /// limit the base class's pending operations to ones this page started.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _startedOperations = [];

    public VolumesViewModel(
        IMessenger messenger,
        IPelsaraConfigurationReaderService configurationReaderService,
        IVirtualDiskReaderService virtualDiskReaderService,
        ICatletReaderService catletReaderService,
        IVolumeOperationService volumeOperationService,
        IOperationMonitorService operationMonitorService,
        ISettings settings,
        ILogger log,
        IEnvironment environment,
        IViewModelFactory vmFactory
    )
        : base(messenger, log, environment, configurationReaderService,
            operationMonitorService, settings)
    {
        _virtualDiskReaderService = virtualDiskReaderService;
        _catletReaderService = catletReaderService;
        _volumeOperationService = volumeOperationService;
        _viewModelFactory = vmFactory;
    }

    /// <summary>
    /// Shows the cached disks at once and then asks for a refresh. The refresh result is not read
    /// here; the list changes again only when a VirtualDisksChanged message with Loading false
    /// arrives.
    /// </summary>
    protected override async Task LoadResourcesAsync()
    {
        try
        {
            // Invoke blocks until the replacement has run on the UI dispatcher, so the cached list
            // is in place before the refresh begins.
            Application.Current.Dispatcher.Invoke(() =>
                ResourceCollection.ReplaceWith(_virtualDiskReaderService.VirtualDisks));

            await _virtualDiskReaderService.RefreshVirtualDisks(CancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through CancellationToken, is logged at
            // debug level and swallowed, and the page keeps whatever it already showed.
            Logger.LogDebug(ex, "Load volumes failed");
        }
    }

    public override object GetViewData()
    {
        return new ViewData(
            CurrentClient,
            _virtualDiskReaderService.ClientAuthFailed,
            Clients.ToArray(),
            ResourceCollection.ToArray(),
            IsLoadingResources,
            PendingToVolumeOperation(),
            _failedOperations.ToArray(),
            ResolveAttachedCatletNames());
    }

    /// <summary>
    /// The JSON names set the snake_case keys that the view reads from the snapshot.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("current_client")] ClientWithConfiguration? CurrentClient,
        [property: JsonPropertyName("no_auth")] bool? NoAuthorization,
        [property: JsonPropertyName("clients")] ClientWithConfiguration[] Clients,
        [property: JsonPropertyName("virtual_disks")] ObservableVirtualDisk[] VirtualDisks,
        [property: JsonPropertyName("is_loading_volumes")] bool LoadingVolumes,
        [property: JsonPropertyName("pending_operations")] VolumeOperation[] PendingOperations,
        [property: JsonPropertyName("failed_operations")] VolumeOperation[] FailedOperations,
        [property: JsonPropertyName("catlet_names")] Dictionary<string, CatletRef> CatletNames);

    private record CatletRef(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("project")] string? Project);

    /// <summary>
    /// Maps each distinct, non-empty catlet id attached to any listed disk to its name and project.
    /// If an id is not in the catlet reader's list, the id itself becomes the name and the project
    /// is null, so "c1" gives {name:"c1", project:null}. Distinct keeps ToDictionary from throwing
    /// when two disks share a catlet.
    /// </summary>
    private Dictionary<string, CatletRef> ResolveAttachedCatletNames()
    {
        var catlets = _catletReaderService.Catlets.ToList();
        return ResourceCollection
            .SelectMany(d => d.Value.AttachedCatlets ?? [])
            .Select(c => c.CatletId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToDictionary(
                id => id,
                id =>
                {
                    var c = catlets.FirstOrDefault(c => c.Id == id);
                    return new CatletRef(c?.Value.Name ?? id, c?.Value.Project?.Name);
                });
    }

    /// <summary>
    /// Pairs every started operation with its disk. If the base class has no pending operation with
    /// that id yet, a placeholder with status "Queued", type Other and the current time is used, so
    /// a delete shows up as soon as it starts.
    /// </summary>
    private VolumeOperation[] PendingToVolumeOperation()
    {
        var list = new List<VolumeOperation>();
        var pendingOperations = PendingOperations;

        foreach (var startedOperation in _startedOperations)
        {
            var computeOp = pendingOperations
                .FirstOrDefault(o => o.Id == startedOperation.Key);

            if (computeOp == null)
                list.Add(new VolumeOperation(startedOperation.Value,
                    new ComputeOperation(
                        startedOperation.Key,
                        CatletOperationType.Other,
                        "Queued", "", [],
                        [], "", "", DateTimeOffset.Now, null)));
            else
                list.Add(new VolumeOperation(startedOperation.Value, computeOp));
        }

        return list.ToArray();
    }

    protected override IPageViewModel CreateChildView(
        string page,
        object? state
    )
    {
        // A state that is not a string leaves DiskId null.
        IPageViewModel CreateDiskDetailVM()
        {
            var vm = _viewModelFactory.CreateViewModel<VirtualDiskDetailViewModel>();
            vm.DiskId = state as string;
            return vm;
        }

        return page switch
        {
            "new-virtual-disk" => _viewModelFactory.CreateViewModel<NewVirtualDiskViewModel>(),
            "disk" => CreateDiskDetailVM(),
            _ => base.CreateChildView(page, state)
        };
    }

    /// <summary>
    /// "refresh" clears both tracking collections and then falls through to the base handler. The
    /// other handled commands return without calling the base.
    /// </summary>
    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "new_virtual_disk":
                NavigateToChildView("new-virtual-disk", null);
                return;
            case "select_disk":
                if (string.IsNullOrEmpty(data))
                    return;
                NavigateToChildView("disk", data);
                return;
            case "delete_virtual_disks":
                RequestDeleteConfirmation(data);
                return;
            case "refresh":
                // After this clear, completions of operations still in flight are ignored, because
                // TryRemove no longer finds them.
                _failedOperations.Clear();
                _startedOperations.Clear();
                break;
        }
        base.HandleCommand(command, data);
    }

    /// <summary>
    /// Data must be a JSON array of disk ids. Empty input, invalid JSON, null or an empty array
    /// return without showing a dialog.
    /// </summary>
    private void RequestDeleteConfirmation(string? data)
    {
        if (string.IsNullOrEmpty(data))
            return;

        string[]? ids;
        try { ids = JsonSerializer.Deserialize<string[]>(data!); }
        catch { return; }

        if (ids == null || ids.Length == 0)
            return;

        // Only ids that are in the list and deletable are kept. With ["a","b"] where b cannot be
        // deleted, the single-disk dialog is shown for a.
        var disksToDelete = ResourceCollection
            .Where(vd => ids.Contains(vd.Id) && vd.CanDelete)
            .ToList();

        if (disksToDelete.Count == 0)
            return;

        var isMultiple = disksToDelete.Count > 1;
        var content = new DeleteVirtualDisksContent
        {
            ItemIds = disksToDelete.Select(vd => vd.Id).ToArray(),
            ItemNames = disksToDelete.Select(vd => vd.Value.Name).ToArray(),
            IsMultiple = isMultiple,
            ConfirmationPhrase = isMultiple ? "delete" : disksToDelete[0].Value.Name
        };

        // The confirmed message carries the filtered ids. For several disks the user must type
        // "delete", and for one disk its name.
        ShowConfirmationDialog(
            isMultiple
                ? $"Delete {disksToDelete.Count} virtual disks"
                : "Delete virtual disk",
            content,
            new DeleteVirtualDisksConfirmedMessage
            {
                VirtualDiskIds = content.ItemIds
            },
            "Delete", "Cancel",
            "BulkDeleteTemplate",
            obj =>
            {
                // The validator accepts only valid content; otherwise it marks the error on the
                // content and returns false.
                if (obj is not DeleteVirtualDisksContent c) return false;
                if (c.IsValid) return true;
                c.ValidateAndMarkError();
                return false;
            });
    }

    public void Receive(DeleteVirtualDisksConfirmedMessage message)
    {
        // The task is not awaited. DeleteVirtualDisks reports its own errors through OnError.
        if (message.Confirmed)
            DeleteVirtualDisks(message.VirtualDiskIds);
    }

    /// <summary>
    /// Deletes one disk after another. Each failure is collected so the remaining disks are still
    /// tried. Existence and CanDelete are checked again because the list may have changed since the
    /// dialog opened.
    /// </summary>
    private async Task DeleteVirtualDisks(string[] virtualDiskIds)
    {
        var errors = new List<Exception>();

        foreach (var virtualDiskId in virtualDiskIds)
        {
            try
            {
                var disk = ResourceCollection.FirstOrDefault(vd => vd.Id == virtualDiskId);

                if (disk == null || !disk.CanDelete)
                    continue;

                var operation = await _volumeOperationService
                    .DeleteVirtualDisk(virtualDiskId);

                // Keyed by operation id so that OperationCompleted and the pending-operation
                // filter can map back to the disk.
                _startedOperations[operation.Id] = virtualDiskId;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        // Sent once after the loop, whether or not some deletions failed.
        Messenger.Send(new PageStateChanged());

        // A single error is passed on unchanged; several are wrapped in an AggregateException.
        if (errors.Count > 0)
            OnError(errors.Count == 1
                ? errors[0]
                : new AggregateException(errors));
    }

    protected override ComputeOperation[] FilterPendingOperations(
        ComputeOperation[] operations) =>
        operations.Where(x => _startedOperations.ContainsKey(x.Id)).ToArray();

    public override string PageName => "volumes";

    public void Receive(VirtualDisksChanged message)
    {
        // The loading flag follows every message, but the list is replaced only once loading has
        // ended.
        IsLoadingResources = message.Loading;

        if (message.Loading == false)
            ResourceCollection.ReplaceWith(_virtualDiskReaderService.VirtualDisks);
    }

    public void Receive(OperationCompleted message)
    {
        // Operations this page did not start, or that were cleared by a refresh, are ignored.
        // TryRemove makes sure each one is handled only once.
        if (!_startedOperations.TryRemove(message.Operation.Id, out var volumeId))
            return;

        // A cancelled operation is not recorded as a failure.
        if (!message.Success && !message.Operation.IsCancelled)
            _failedOperations.Add(new VolumeOperation(volumeId, message.Operation));

        Messenger.Send(new PageStateChanged());
    }

    private record VolumeOperation(
        [property: JsonPropertyName("volume_id")] string VolumeId,
        [property: JsonPropertyName("operation")] ComputeOperation Operation);
}
