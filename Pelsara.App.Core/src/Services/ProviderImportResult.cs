namespace Pelsara.App.Services;

/// <summary>
/// The outcome of a single pelsaraZero provider import invocation.
/// </summary>
/// <param name="Success">True when the import succeeded.</param>
/// <param name="Messages">All diagnostic lines emitted, in order.</param>
/// <param name="ErrorMessage">
/// Non-null when <paramref name="Success"/> is false.
/// </param>
/// <param name="ExitCode">The pelsaraZero process exit code.</param>
public record ProviderImportResult(
    bool Success,
    IReadOnlyList<ImportMessage> Messages,
    string? ErrorMessage,
    int ExitCode);
