/*
 * Wraps a compute VirtualDisk so the UI can bind to it and serialize flags derived from it. The
 * constructor and Update both recompute these flags from the wrapped disk, so the flags stay
 * consistent when Value is replaced through Update. Equality and hashing use only the disk id, so
 * two wrappers built from separate fetches of the same disk compare equal.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.ComputeClient.Models;
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

/// <summary>
/// Wrapper for VirtualDisk to provide observable properties for UI binding.
/// </summary>
public partial class ObservableVirtualDisk : ObservableObject, IUpdateable<ObservableVirtualDisk>, IEquatable<ObservableVirtualDisk>
{
    [ObservableProperty]
    private VirtualDisk _value;

    [ObservableProperty]
    [property: JsonPropertyName("parent")]
    private ObservableVirtualDisk _parent;

    [ObservableProperty]
    [property: JsonPropertyName("is_gene_volume")]
    private bool _isGeneVolume;

    [ObservableProperty]
    [property: JsonPropertyName("is_read_only")]
    private bool _isReadOnly;

    [ObservableProperty]
    [property: JsonPropertyName("is_attached")]
    private bool _isAttached;

    [ObservableProperty]
    [property: JsonPropertyName("has_parent")]
    private bool _hasParent;

    [ObservableProperty]
    [property: JsonPropertyName("disk_status")]
    private string _volumeStatus = "";

    [ObservableProperty]
    [property: JsonPropertyName("can_delete")]
    private bool _canDelete;

    public ObservableVirtualDisk(VirtualDisk virtualDisk)
    {
        Value = virtualDisk;
        UpdateComputedProperties();
    }

    public string Id => Value.Id;

    private void UpdateComputedProperties()
    {
        VolumeStatus = Value.Status.ToString();
        IsGeneVolume = Value.Gene != null;
        IsReadOnly = IsGeneVolume;
        // A null catlet list gives a null comparison, which is false, so such a disk counts as
        // unattached.
        IsAttached = Value.AttachedCatlets?.Count > 0;
        HasParent = !string.IsNullOrEmpty(Value.ParentId);
        // A disk can be deleted only when it is not a gene volume, has no attached catlets and has
        // status Ok; any other status blocks deletion.
        CanDelete = !IsReadOnly && !IsAttached && Value.Status == DiskStatus.Ok;
    }

    public void Update(ObservableVirtualDisk other)
    {
        // Parent is copied from the other wrapper, not rebuilt from ParentId.
        Value = other.Value;
        Parent = other.Parent;
        UpdateComputedProperties();
    }

    public bool Equals(ObservableVirtualDisk other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;

        // Only the ids are compared, so a stale wrapper equals a refreshed wrapper of the same
        // disk.
        return Id == other.Id;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != GetType())
            return false;

        return Equals((ObservableVirtualDisk)obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
