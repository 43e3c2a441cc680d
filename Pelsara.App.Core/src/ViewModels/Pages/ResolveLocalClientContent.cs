using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

public partial class ResolveLocalClientContent : ObservableObject
{
    public string ClientName { get; init; } = "";
    public string ExistingSummary { get; init; } = "";
    public string RequestedSummary { get; init; } = "";
    public bool CanReplace { get; init; }

    /// <summary>
    /// A radio pair bound to the dialog; only ReuseSelected is read back.
    /// </summary>
    [ObservableProperty]
    private bool _reuseSelected;

    [ObservableProperty]
    private bool _replaceSelected;
}
