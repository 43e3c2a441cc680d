/*
 * Holds the state of a confirmation prompt for deleting one catlet: the user must type the
 * catlet's exact name, and ValidateAndMarkError shows the error flag whenever the typed text
 * differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public partial class DeleteCatletContent : ObservableObject
{
    public required string CatletName { get; init; }
    public required string CatletId { get; init; }

    [ObservableProperty]
    private string _confirmationText = "";

    [ObservableProperty]
    private bool _showValidationError;

    public bool IsValid => ConfirmationText == CatletName;

    public void ValidateAndMarkError()
    {
        ShowValidationError = !IsValid;
    }
}
