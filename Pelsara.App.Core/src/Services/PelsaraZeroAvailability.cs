namespace Pelsara.App.Services;

/// <summary>
/// Result of <see cref="IPelsaraZeroNetworkService.CheckAvailability"/>.
/// Tells the UI whether Hyper-V configurations can be imported, and where.
/// </summary>
/// <param name="ExeFound">pelsaraZero.exe is present on disk.</param>
/// <param name="ServiceRunning">An pelsaraZero process is currently running.</param>
/// <param name="ExePath">Absolute path to pelsaraZero.exe when found; null otherwise.</param>
public record PelsaraZeroAvailability(bool ExeFound, bool ServiceRunning, string? ExePath);
