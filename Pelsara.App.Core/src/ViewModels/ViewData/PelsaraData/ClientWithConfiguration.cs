/*
 * Client entry keyed by the pair of Configuration and Id, both init-only, so equality and hash
 * codes stay stable while the other fields change. Update copies display data from an equal
 * instance; Name and IsDefault are observable and raise change notifications, the plain properties
 * do not.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.ViewModels.Pages.Catlets;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public partial class ClientWithConfiguration : ObservableObject, IEquatable<ClientWithConfiguration>,
    IUpdateable<ClientWithConfiguration>
{
    public required string Configuration { get; init; }
    public required string Id { get; init; }
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isDefault;
    public required bool IsSystemClient { get;  set; }

    public string ConfigurationDisplayName { get;  set; }
    public string Initials { get; set; }
    public string AvatarColor { get; set; }

    /// <summary>
    /// IsSystemClient is not copied, so an update never changes it.
    /// </summary>
    public void Update(ClientWithConfiguration other)
    {
        Name = other.Name;
        IsDefault = other.IsDefault;
        ConfigurationDisplayName = other.ConfigurationDisplayName;
        Initials = other.Initials;
        AvatarColor = other.AvatarColor;
    }

    public bool Equals(ClientWithConfiguration? other)
    {
        if (other is null)
            return false;
        
        if (ReferenceEquals(this, other)) 
            return true;
        
        return Configuration == other.Configuration &&
               Id == other.Id;
        
    }
    
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((ClientWithConfiguration)obj);
    }

    public override int GetHashCode()
    {
        // Combines the same two fields Equals compares, so equal instances always produce the same
        // hash code.
        return HashCode.Combine(Configuration, Id);
    }
}
