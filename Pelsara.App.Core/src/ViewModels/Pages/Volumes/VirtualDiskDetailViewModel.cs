/*
 * Backs a detail page for one virtual disk inside a drill-down stack, turning UI commands and
 * messenger notifications into view data. Activation starts a refresh of the disk reader service,
 * and the current disk is always looked up by CurrentId in that service's list. A delete command
 * starts a volume operation and stores its id in _deleteOperations, keyed by disk id. GetViewData
 * and the VirtualDisksChanged handler read that dictionary, and the OperationCompleted handler
 * removes the entry once the matching operation finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Microsoft.Extensions.Logging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.ViewModels.Pages.Volumes;

public class VirtualDiskDetailViewModel : PelsaraDrillDetailViewModelBase,
    IRecipient<VirtualDisksChanged>, IRecipient<OperationCompleted>
{
    private readonly IVirtualDiskReaderService _virtualDiskReaderService;
    private readonly ICatletReaderService _catletReaderService;
    private readonly IVolumeOperationService _volumeOperationService;
    /// <summary>
    /// Maps a disk id to the id of its pending delete operation. An entry exists only from a
    /// successful DeleteVirtualDisk call until the matching OperationCompleted message arrives.
    /// </summary>
    private readonly Dictionary<string, string> _deleteOperations;

    public VirtualDiskDetailViewModel(IMessenger messenger, ILogger log, IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader, IVirtualDiskReaderService virtualDiskReaderService,
        ICatletReaderService catletReaderService, IVolumeOperationService volumeOperationService)
        : base(messenger, log, environment, configurationReader)
    {
        _virtualDiskReaderService = virtualDiskReaderService;
        _catletReaderService = catletReaderService;
        _volumeOperationService = volumeOperationService;
        _deleteOperations = new Dictionary<string, string>();
    }

    public string? DiskId { get; set; }

    public override string PageName => "disk";
    protected override string SectionPath => "volumes";
    protected override string? InitialId => DiskId;

    public override string HeaderTitle => ResolveCurrentDisk()?.Value.Name ?? "Disk";

    protected override void OnActivated()
    {
        base.OnActivated();
        // The task is discarded on purpose. LoadDisks catches and logs its own failures, so
        // nothing escapes from the fire-and-forget call.
        _ = LoadDisks();
    }

    private async Task LoadDisks()
    {
        try
        {
            await _virtualDiskReaderService.RefreshVirtualDisks(CancellationToken);
        }
        catch (Exception ex)
        {
            // A failed refresh is only logged at debug level, and the page keeps whatever the
            // service list already holds.
            Logger.LogDebug(ex, "Load disk detail failed");
        }
    }

    /// <summary>
    /// Returns null both when no id is current and when the id is not in the loaded list. In either
    /// case HeaderTitle falls back to "Disk".
    /// </summary>
    private ObservableVirtualDisk? ResolveCurrentDisk() =>
        CurrentId is null
            ? null
            : _virtualDiskReaderService.VirtualDisks.FirstOrDefault(d => d.Id == CurrentId);

    private bool DiskExists(string id) =>
        _virtualDiskReaderService.VirtualDisks.Any(d => d.Id == id);

    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "select_disk":
                Drill(data);
                break;

            case "delete_virtual_disks":
                _ = DeleteVirtualDisks();
                break;

            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private async Task DeleteVirtualDisks()
    {
        // CurrentId is captured before the await, so the operation is recorded against the disk
        // that was current when deletion started.
        var diskId = CurrentId;
        if (string.IsNullOrEmpty(diskId))
            return;

        var disk = _virtualDiskReaderService.VirtualDisks.FirstOrDefault(d => d.Id == diskId);
        // Nothing is sent when the disk is not loaded or its CanDelete flag is false.
        if (disk is null || !disk.CanDelete)
            return;

        try
        {
            var operation = await _volumeOperationService.DeleteVirtualDisk(diskId);
            // The indexer overwrites any earlier entry for the same disk instead of throwing.
            _deleteOperations[diskId] = operation.Id;
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    }

    public void Receive(VirtualDisksChanged message)
    {
        // Notifications are ignored while leaving or while the list is still loading.
        if (Leaving || message.Loading)
            return;

        // While the current disk has a pending delete, only a redraw is requested. DropVanished is
        // skipped, leaving navigation to the OperationCompleted handler.
        if (CurrentId is { } currentId && _deleteOperations.ContainsKey(currentId))
            Messenger.Send(new PageStateChanged());
        else
            DropVanished(DiskExists);
    }

    public void Receive(OperationCompleted message)
    {
        // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
        // matches. That null Key is how operations this page did not start are filtered out.
        var match = _deleteOperations.FirstOrDefault(kv => kv.Value == message.Operation.Id);
        if (match.Key is null)
            return;

        _deleteOperations.Remove(match.Key);

        // On success the page steps out or leaves. On failure it stays and redraws, and
        // is_deleting turns false because the entry was removed.
        if (message.Success)
            StepOutOrLeave();
        else
            Messenger.Send(new PageStateChanged());
    }

    public override object? GetViewData()
    {
        var disk = ResolveCurrentDisk();
        var isDeleting = CurrentId is not null && _deleteOperations.ContainsKey(CurrentId);

        return new ViewData(disk, ResolveAttachedCatletNames(disk), isDeleting, StackDepth);
    }

    private Dictionary<string, CatletRef> ResolveAttachedCatletNames(ObservableVirtualDisk? disk)
    {
        if (disk is null)
            return new Dictionary<string, CatletRef>();

        var catlets = _catletReaderService.Catlets.ToList();

        // Distinct is needed because ToDictionary throws on duplicate keys. An id not found among
        // the catlets maps to itself with no project, so id "x" becomes name "x" with project
        // null.
        return (disk.Value.AttachedCatlets ?? [])
            .Select(c => c.CatletId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToDictionary(id => id, id =>
            {
                var c = catlets.FirstOrDefault(c => c.Id == id);
                return new CatletRef(c?.Value.Name ?? id, c?.Value.Project?.Name);
            });
    }

    /// <summary>
    /// This record is the serialized shape handed to the view, and the attributes fix its JSON
    /// property names.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("virtual_disk")] ObservableVirtualDisk? VirtualDisk,
        [property: JsonPropertyName("catlet_names")] Dictionary<string, CatletRef> CatletNames,
        [property: JsonPropertyName("is_deleting")]  bool IsDeleting,
        [property: JsonPropertyName("disk_history_depth")] int DiskHistoryDepth);

    private record CatletRef(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("project")] string? Project);
}
