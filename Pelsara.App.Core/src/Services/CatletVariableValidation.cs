/*
 * Writes interactively supplied values into variable configs and then checks each variable in
 * array order. A variable name is matched to a supplied value without regard to case. The first
 * variable that fails throws VariableValidationException, and the variables before it keep the
 * values already written to them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Pelsara.ConfigModel.Variables;

namespace Pelsara.App.Services;

/// <summary>
/// Fills in interactively-supplied variable values and validates them.
/// </summary>
public static class CatletVariableValidation
{
    public static void ApplyAndValidate(
        VariableConfig[] variables,
        IReadOnlyDictionary<string, string> variableValues)
    {
        // Each value is assigned before that variable is validated. A variable with no supplied
        // value is therefore checked against whatever Value it already had.
        foreach (var variable in variables)
        {
            if (!string.IsNullOrWhiteSpace(variable.Name)
                && TryGetValue(variableValues, variable.Name!, out var value))
            {
                variable.Value = value;
            }

            Validate(variable);
        }
    }

    /// <summary>
    /// This is a linear scan so that names match regardless of case. If two keys differ only in
    /// case, the one enumerated first wins.
    /// </summary>
    private static bool TryGetValue(IReadOnlyDictionary<string, string> values, string name, out string? value)
    {
        foreach (var entry in values)
        {
            if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = entry.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    private static void Validate(VariableConfig variable)
    {
        var name = variable.Name ?? "";

        // A whitespace-only value counts as missing. A missing value fails only when Required is
        // true; an optional variable skips the type check entirely.
        if (string.IsNullOrWhiteSpace(variable.Value))
        {
            if (variable.Required == true)
                throw new VariableValidationException(name, "a value is required.");
            return;
        }

        // Only Boolean and Number values are matched against a pattern, with a one-second timeout.
        // Every other type, and a null Type, is accepted.
        var isValid = variable.Type switch
        {
            VariableType.Boolean => Regex.IsMatch(variable.Value, VariableValueRegex.Boolean,
                RegexOptions.None, TimeSpan.FromSeconds(1)),
            VariableType.Number => Regex.IsMatch(variable.Value, VariableValueRegex.Number,
                RegexOptions.None, TimeSpan.FromSeconds(1)),
            _ => true,
        };

        if (!isValid)
            throw new VariableValidationException(name,
                $"'{variable.Value}' is not a valid {variable.Type.GetValueOrDefault().ToString().ToLowerInvariant()} value.");
    }
}
