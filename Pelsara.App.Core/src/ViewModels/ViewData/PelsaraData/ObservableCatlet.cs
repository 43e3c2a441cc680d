/*
 * Wraps a catlet record for data binding, holding it with its config, status, IPv4 access address
 * and config-loading flag as toolkit-generated observable properties. The constructor fills the
 * backing fields directly, while Update assigns through the generated setters so bound views are
 * notified. Equality and hashing come from the catlet's Id alone.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public partial class ObservableCatlet : ObservableObject, IEquatable<ObservableCatlet>, IUpdateable<ObservableCatlet>
{
    [ObservableProperty]
    private Catlet _value;
    [ObservableProperty]
    private CatletConfig _config;
    [ObservableProperty]
    private string _status;
    [ObservableProperty]
    private string _accessIpV4;
    [ObservableProperty]
    private bool _configLoading;

    /// <summary>
    /// Writes the backing fields rather than the properties, so construction raises no change
    /// notifications; configLoading defaults to true.
    /// </summary>
    public ObservableCatlet(Catlet catlet, string status, string accessIpV4, CatletConfig config, bool configLoading = true)
    {
        _value = catlet;
        _config = config;
        _status = status;
        _accessIpV4 = accessIpV4;
        _configLoading = configLoading;
    }

    public string Id => Value.Id;

    public string ProvisioningStatus
    {
        get
        {
            var status = Value.ProvisioningStatus.ToString();
            // An empty string from ToString is reported as null.
            return string.IsNullOrEmpty(status) ? null : status;
        }
    }

    public string Environment => Value.Environment;

    public void Update(ObservableCatlet other)
    {
        Value = other.Value;
        Config = other.Config;
        Status = other.Status;
        AccessIpV4 = other.AccessIpV4;
        ConfigLoading = other.ConfigLoading;
    }

    public bool Equals(ObservableCatlet? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;

        // Only the Id is compared, so equality ignores status, config, address and loading state.
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;

        return obj.GetType() == GetType() && Equals((ObservableCatlet) obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
