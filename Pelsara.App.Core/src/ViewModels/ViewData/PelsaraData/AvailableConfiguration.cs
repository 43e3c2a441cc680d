/*
 * Named configuration whose identity is Name alone: Equals and GetHashCode both use it, while the
 * mutable DisplayName is refreshed through Update. Two instances with the same name but different
 * display names compare equal, which lets Update sync one from the other.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Pelsara.App.ViewModels.Pages.Catlets;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public class AvailableConfiguration : IEquatable<AvailableConfiguration>, IUpdateable<AvailableConfiguration>
{
    [field: AllowNull, MaybeNull]
    public required string Name { get; init; }
    public required string DisplayName { get; set; }

    public bool Equals(AvailableConfiguration? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Name == other.Name;
    }
    
    public void Update(AvailableConfiguration other)
    {
        DisplayName = other.DisplayName;
    }
    
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact runtime type, so a derived instance never equals a base one.
        return obj.GetType() == GetType() && Equals((AvailableConfiguration)obj);
    }

    public override int GetHashCode()
    {
        return Name.GetHashCode();
    }
}
