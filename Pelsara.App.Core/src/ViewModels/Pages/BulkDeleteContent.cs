/*
 * Holds the state of a delete confirmation for one or more items. The user's typed text is
 * compared with a required confirmation phrase. Subclasses supply the headings and the singular
 * noun used in the prompt, placeholder and error texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

public abstract partial class BulkDeleteContent : ObservableObject
{
    public abstract string ItemsHeading { get; }

    public abstract string Intro { get; }

    protected abstract string NounSingular { get; }

    [ObservableProperty]
    private string _confirmationText = "";

    [ObservableProperty]
    private bool _showValidationError;

    /// <summary>
    /// The match is exact and case-sensitive, so "Delete" does not match a phrase of "delete".
    /// </summary>
    public bool IsValid => ConfirmationText == ConfirmationPhrase;

    public void ValidateAndMarkError()
    {
        // This only sets the error flag; callers read IsValid to decide whether to go ahead.
        ShowValidationError = !IsValid;
    }

    /// <summary>
    /// For names ["a", "b"] this gives "a, b".
    /// </summary>
    public string NamesList => string.Join(", ", ItemNames);

    public required string[] ItemIds { get; init; }

    public required string[] ItemNames { get; init; }

    public required bool IsMultiple { get; init; }

    public virtual string Prompt =>
        IsMultiple
            ? "To confirm, type \"delete\":"
            : $"To confirm deletion, type the {NounSingular} name:";

    public virtual string Placeholder =>
        IsMultiple
            ? "Type delete to confirm"
            : $"Enter {NounSingular} name to confirm";

    public required string ConfirmationPhrase { get; init; }

    public virtual string ErrorText =>
        IsMultiple
            ? "Type \"delete\" exactly to confirm deletion."
            : $"The {NounSingular} name does not match. Enter the exact {NounSingular} name to confirm deletion.";
}
