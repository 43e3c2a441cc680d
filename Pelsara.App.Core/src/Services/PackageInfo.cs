/*
 * Record pairing an optional package family name with an optional version.
 */
namespace Pelsara.App.Services;

public record PackageInfo(string? PackageFamily, string? Version);
