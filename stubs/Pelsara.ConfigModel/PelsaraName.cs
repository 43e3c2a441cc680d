// Replaces the Pelsara.ConfigModel package (a stand-in written for this repo).
using System.Text.RegularExpressions;
using LanguageExt;
using LanguageExt.Common;
using static LanguageExt.Prelude;

namespace Pelsara.ConfigModel;

public abstract class PelsaraName<T> where T : PelsaraName<T>
{
    protected PelsaraName(string value) => Value = value;

    public string Value { get; }

    protected void ValidOrThrow(Validation<Error, string> validation) =>
        validation.IfFail(errors => throw new ArgumentException(
            $"The {typeof(T).Name} '{Value}' is invalid: {string.Join(" ", errors.Map(e => e.Message))}"));

    public override string ToString() => Value;
}

public static class Validations<T>
{
    public static Validation<Error, string> ValidateCharacters(string? value,
        bool allowHyphens, bool allowDots, bool allowUnderscores, bool allowSpaces)
    {
        var extra = (allowHyphens ? "-" : "") + (allowDots ? "." : "") + (allowUnderscores ? "_" : "") + (allowSpaces ? " " : "");
        return value is not null && Regex.IsMatch(value, $"^[a-zA-Z0-9{Regex.Escape(extra)}]*$")
            ? Success<Error, string>(value)
            : Fail<Error, string>(Error.New(
                $"{typeof(T).Name} may only contain letters and digits{(extra.Length > 0 ? $" and '{extra}'" : "")}."));
    }

    public static Validation<Error, string> ValidateLength(string? value, int minLength, int maxLength) =>
        value is not null && value.Length >= minLength && value.Length <= maxLength
            ? Success<Error, string>(value)
            : Fail<Error, string>(Error.New($"{typeof(T).Name} must be {minLength} to {maxLength} characters long."));
}
