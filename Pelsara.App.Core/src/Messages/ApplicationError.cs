using System;

namespace Pelsara.App.Messages;

/// <summary>
/// An error to show to the user; with a Scope it is shown only while the current path is within it.
/// </summary>
public class ApplicationError
{
    public ApplicationError(Exception exception)
    {
        Exception = exception;
    }

    public ApplicationError(Exception exception, string scope) : this(exception)
    {
        Scope = scope;
    }

    public Exception? Exception { get; }
    public string? Message { get; init; }
    public string? Scope { get; init; }
}
