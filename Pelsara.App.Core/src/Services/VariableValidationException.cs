/*
 * Validation error that keeps the variable name and detail apart; its message reads "name:
 * detail".
 */
namespace Pelsara.App.Services;

public class VariableValidationException(string variableName, string detail)
    : Exception($"{variableName}: {detail}")
{
    public string VariableName { get; } = variableName;

    public string Detail { get; } = detail;
}
