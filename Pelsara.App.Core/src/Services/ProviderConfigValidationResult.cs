namespace Pelsara.App.Services;

/// <summary>
/// Result of the provider configuration validation.
/// </summary>
public record ProviderConfigValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors);
