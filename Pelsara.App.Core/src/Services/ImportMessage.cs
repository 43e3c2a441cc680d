namespace Pelsara.App.Services;

/// <summary>
/// A single diagnostic line emitted by the pelsaraZero import process as it runs.
/// </summary>
/// <param name="Kind">One of "info", "warn", or "error".</param>
/// <param name="Text">Human-readable message.</param>
public record ImportMessage(string Kind, string Text);
