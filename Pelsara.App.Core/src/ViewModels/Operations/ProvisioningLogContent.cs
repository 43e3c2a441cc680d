using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Operations;

public partial class ProvisioningLogContent : ObservableObject
{
    // Display name of the catlet.
    public string CatletName { get; init; } = "";

    // Whether the catlet is running. The log can only be read on running catlets.
    public bool CatletIsRunning { get; init; } = true;

    /// <summary>
    /// Starts true so the view shows a loading state until the first read finishes.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private string _renderedLog = "";

    [ObservableProperty] private bool _hasLog;

    // Version and status of the guest services as reported by the catlet.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GuestServicesInfo), nameof(HasGuestServicesInfo))]
    private string? _guestServicesVersion;

    /// <summary>
    /// Both version and status raise change notifications for the derived info properties, which
    /// have no backing field.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GuestServicesInfo), nameof(HasGuestServicesInfo))]
    private string? _guestServicesStatus;

    // Combined, display ready version and status of the guest services, e.g. "Guest services 2.0.0.0 (OK)".
    public string GuestServicesInfo
    {
        get
        {
            // Blank or whitespace values count as missing so the text never has stray spaces or
            // empty parentheses.
            var version = string.IsNullOrWhiteSpace(GuestServicesVersion) ? null : GuestServicesVersion!.Trim();
            var status = string.IsNullOrWhiteSpace(GuestServicesStatus) ? null : GuestServicesStatus!.Trim();

            if (version == null && status == null)
                return "";

            // Either part may be missing, e.g. status "OK" with no version gives "Guest services
            // (OK)"; both missing gives "".
            var result = version == null ? "Guest services" : $"Guest services {version}";
            return status == null ? result : $"{result} ({status})";
        }
    }

    public bool HasGuestServicesInfo => GuestServicesInfo.Length > 0;

    /// <summary>
    /// The empty state wording depends on whether the catlet is running, as the log can only be
    /// read then.
    /// </summary>
    public string EmptyStateTitle => CatletIsRunning
        ? "No provisioning log available"
        : "The catlet is not running";

    public string EmptyStateHint => CatletIsRunning
        ? "The catlet has not reported any provisioning events yet"
        : "Reading the provisioning log requires a running catlet. Start the catlet and try again.";
}
