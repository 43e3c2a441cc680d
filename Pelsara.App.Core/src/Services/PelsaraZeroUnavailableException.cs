namespace Pelsara.App.Services;

/// <summary>
/// Thrown by <see cref="IPelsaraZeroNetworkService.ImportProviderConfig"/> when pelsaraZero.exe is not
/// available (not installed or service not running). This is a user-resolvable
/// condition, not a programming error.
/// </summary>
public class PelsaraZeroUnavailableException(string message) : Exception(message);
