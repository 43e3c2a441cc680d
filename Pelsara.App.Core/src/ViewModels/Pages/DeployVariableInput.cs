using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>A single variable's editable value and inline validation state.</summary>
public partial class DeployVariableInput : ObservableObject
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public required bool Secret { get; init; }
    public required bool Required { get; init; }

    /// <summary>
    /// Any type other than "boolean" gets a text box, including "number" and unknown types.
    /// </summary>
    public bool IsBoolean => Type == "boolean";
    public bool IsText => !IsBoolean;
    public bool IsSecret => IsText && Secret;
    public bool IsPlainText => IsText && !Secret;
    public bool IsNumber => Type == "number";

    /// <summary>
    /// Display caption: the variable name, with a trailing asterisk appended for
    /// required variables.
    /// </summary>
    public string Label => Required ? $"{Name} *" : Name;

    /// <summary>
    /// An empty string means no error; HasError is derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";

    [ObservableProperty]
    private string _value = "";

    [ObservableProperty]
    private bool _boolValue;

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>The value as sent to the server; booleans serialize as lowercase true/false.</summary>
    public string? EffectiveValue => IsBoolean ? (BoolValue ? "true" : "false") : Value;

    /// <summary>Gating-only check (no UI side-effect).</summary>
    public bool CheckValid()
    {
        // Booleans are always valid because a checkbox always has a value.
        if (IsBoolean) return true;

        // Guards against null being assigned through the binding.
        var v = Value ?? "";

        if (Required && string.IsNullOrWhiteSpace(v))
            return false;

        // Blank optional numbers pass. Parsing uses the invariant culture, so "1.5" is accepted
        // and "1,5" is read with ',' as a thousands separator. Keep in step with Validate.
        if (IsNumber && !string.IsNullOrWhiteSpace(v) &&
            !double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            return false;

        return true;
    }

    /// <summary>
    /// Validates type-specific constraints and surfaces the error.
    /// </summary>
    public bool Validate()
    {
        // Clears any earlier error left on a boolean input.
        if (IsBoolean)
        {
            Error = "";
            return true;
        }

        var v = Value ?? "";

        if (Required && string.IsNullOrWhiteSpace(v))
        {
            Error = "This variable is required.";
            return false;
        }

        // Same rules as CheckValid, but these set the error text; both methods must change
        // together.
        if (IsNumber && !string.IsNullOrWhiteSpace(v) &&
            !double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
        {
            Error = "Must be a number.";
            return false;
        }

        Error = "";
        return true;
    }
}
