namespace Pelsara.App.Services;

/// <summary>
/// Reports a deployment variable that failed validation, with its name and a detail text.
/// </summary>
public class VariableValidationException : Exception
{
    public string VariableName { get; }

    public string Detail { get; }
}
