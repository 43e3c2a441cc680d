/*
 * Wraps an identity client for data binding and derives display flags from it: super-admin role
 * membership, whether it is the system client, whether it is the client of the current connection,
 * and whether it may be deleted. The flags are recomputed from the wrapped client and the stored
 * current-connection client id whenever the constructor or Update runs. Equality and hashing rely
 * on the client Id only.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.IdentityClient.Models;
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public partial class ObservableIdentityClient : ObservableObject, IEquatable<ObservableIdentityClient>, IUpdateable<ObservableIdentityClient>
{
    /// <summary>
    /// Client id of the active connection; null or empty means no client is treated as current.
    /// </summary>
    private string _currentConnectionClientId;

    [ObservableProperty]
    private Client _value;
    [ObservableProperty]
    [property: JsonPropertyName("is_super_admin")]
    private bool _isSuperAdmin;
    [ObservableProperty]
    [property: JsonPropertyName("is_system_client")]
    private bool _isSystemClient;
    [ObservableProperty]
    [property: JsonPropertyName("is_current")]
    private bool _isCurrent;
    [ObservableProperty]
    [property: JsonPropertyName("can_delete")]
    private bool _canDelete;

    public ObservableIdentityClient(Client client, string currentConnectionClientId)
    {
        Value = client;
        _currentConnectionClientId = currentConnectionClientId;
        UpdateComputedProperties();
    }

    public string Id => Value.Id;

    private void UpdateComputedProperties()
    {
        // A null role list yields false, because the null-conditional result is compared with
        // true; role matching ignores case.
        IsSuperAdmin = Value.Roles?.Any(r => string.Equals(r, IdentityScopeCatalog.SuperAdminRoleId, StringComparison.OrdinalIgnoreCase)) == true;
        IsSystemClient = string.Equals(Value.Id, IdentityClientReaderService.SystemClientId, StringComparison.OrdinalIgnoreCase);
        IsCurrent = !string.IsNullOrEmpty(_currentConnectionClientId)
                    && string.Equals(Value.Id, _currentConnectionClientId, StringComparison.OrdinalIgnoreCase);
        // Must run after IsSystemClient and IsCurrent are set, since it reads them: for example,
        // the system client, or the connection's own client, gets false.
        CanDelete = !IsSystemClient && !IsCurrent;
    }

    public void Update(ObservableIdentityClient other)
    {
        Value = other.Value;
        _currentConnectionClientId = other._currentConnectionClientId;
        UpdateComputedProperties();
    }

    public bool Equals(ObservableIdentityClient? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((ObservableIdentityClient)obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
