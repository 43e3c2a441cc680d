/*
 * Holds one bindable comment string, empty until edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

public partial class SpecificationCommentContent : ObservableObject
{
    [ObservableProperty]
    private string _comment = "";
}
