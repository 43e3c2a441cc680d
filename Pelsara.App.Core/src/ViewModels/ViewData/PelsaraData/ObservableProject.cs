/*
 * Wraps a Project for binding and JSON output, and compares by Id only. Wrappers around two
 * versions of the same project are therefore equal, and Update can move the newer Value into the
 * existing instance, which also raises the CanDelete change.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public partial class ObservableProject : ObservableObject, IEquatable<ObservableProject>, IUpdateable<ObservableProject>
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private Project _value;

    public ObservableProject(Project project)
    {
        _value = project;
    }

    [JsonPropertyName("id")]
    public string Id => Value.Id;

    /// <summary>
    /// The default project cannot be deleted.
    /// </summary>
    [JsonPropertyName("can_delete")]
    public bool CanDelete => Value.Name != "default";

    public void Update(ObservableProject other)
    {
        Value = other.Value;
    }

    // Equality and hash use only the id, like the other observable resources.
    public bool Equals(ObservableProject? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact type check keeps an instance of a derived type from equaling a base instance,
        // even when both have the same Id.
        return obj.GetType() == GetType() && Equals((ObservableProject)obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
