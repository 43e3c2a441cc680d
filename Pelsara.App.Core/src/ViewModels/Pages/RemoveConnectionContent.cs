using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

public partial class RemoveConnectionContent : ObservableObject
{
    public required string ConnectionName { get; init; }

    /// <summary>
    /// False for the current connection, whose client must stay.
    /// </summary>
    public bool CanDeleteClient { get; init; }

    /// <summary>
    /// Bound to the "also delete the client" checkbox.
    /// </summary>
    [ObservableProperty]
    private bool _deleteClient;
}
