using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

/// <summary>
/// Runs the pelsara-zero command-line tool as a child process to read and import the network provider
/// configuration; every operation first requires the executable to be found and the service to be
/// running.
/// </summary>
public class PelsaraZeroNetworkService(ILogger<PelsaraZeroNetworkService> logger) : IPelsaraZeroNetworkService
{
    private const string ExeName = "pelsara-zero.exe";
    private const string ExeOverrideEnvVar = "PELSARA_ZERO_EXE";

    /// <summary>
    /// Safety timeouts so a hung 'pelsara-zero ...' child process can't stall its callers.
    /// </summary>
    private static readonly TimeSpan GetTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ImportTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Unlike RequireAvailable this never throws; a missing executable is reported as a false flag
    /// with a null path.
    /// </summary>
    public PelsaraZeroAvailability CheckAvailability()
    {
        var path = LocateExe(logger);
        return new PelsaraZeroAvailability(
            path != null,
            PelsaraZeroStatus.IsRunning(logger),
            path);
    }

    public async Task<string> GetProviderConfigYaml(CancellationToken cancellationToken)
    {
        var exe = RequireAvailable();

        // A fresh GUID name per call keeps concurrent calls from sharing a temp file; the finally
        // block removes it even when the tool fails or times out.
        var tmp = Path.Combine(Path.GetTempPath(), $"pelsara-net-get-{Guid.NewGuid():N}.yaml");
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires on either the caller's token or the 30 second limit, so both
            // paths go through the same kill logic.
            cts.CancelAfter(GetTimeout);
            using var process = StartProcess(exe, ["networks", "get", "--outFile", tmp]);

            // Drain the async pipes while the process runs. No further output is read, so if the process
            // stops draining and WaitForExitAsync is cancelled, killing the tree only closes the pipes and
            // the pending read completes — the WhenAll can't hang.
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);

            await WaitForExitOrKill(process, cts.Token, "networks get");
            await Task.WhenAll(stderrTask, stdoutTask);

            // A non-zero exit is reported with trimmed stderr; the outer Trim drops the trailing
            // space when stderr is empty.
            if (process.ExitCode != 0)
            {
                var err = (await stderrTask).Trim();
                throw new InvalidOperationException(
                    $"'pelsara-zero networks get' failed (exit {process.ExitCode}). {err}".Trim());
            }

            // Uses the caller's token rather than the timed one, so the timeout covers only the
            // child process, not reading its output file.
            return await File.ReadAllTextAsync(tmp, cancellationToken);
        }
        finally
        {
            TryDelete(tmp);
        }
    }

    public async Task<ProviderImportResult> ImportProviderConfig(
        string yaml, IProgress<ImportMessage>? progress, CancellationToken cancellationToken)
    {
        var exe = RequireAvailable();

        var tmp = Path.Combine(Path.GetTempPath(), $"pelsara-net-providers-{Guid.NewGuid():N}.yaml");
        // Written without a byte order mark so the tool sees the YAML starting at its first
        // character; the write happens before the try, so if it fails there is no file to delete.
        await File.WriteAllTextAsync(tmp, yaml, new UTF8Encoding(false), cancellationToken);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(ImportTimeout);
            using var process = StartProcess(exe, ["networks", "import", "--inFile", tmp, "--json"]);

            // Drain stderr while stdout is read line by line; once a line is read it is no
            // longer blocking the process, so any cancellation afterwards can't deadlock.
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);

            var messages = new List<ImportMessage>();
            string? errorMessage = null;
            int? reportedExitCode = null;
            try
            {
                // Stdout is newline-delimited JSON; each line is reported to progress as soon as
                // it arrives instead of after exit.
                while (await process.StandardOutput.ReadLineAsync(cts.Token) is { } line)
                {
                    // Blank lines are skipped so they produce neither messages nor progress
                    // reports.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var parsed = TryParseLine(line);
                    if (parsed is null)
                    {
                        // Not valid JSON — keep it as a raw fallback line so nothing is lost.
                        var raw = new ImportMessage("info", line.Trim());
                        messages.Add(raw);
                        progress?.Report(raw);
                        continue;
                    }

                    var msg = new ImportMessage(parsed.Kind, parsed.Text);
                    messages.Add(msg);
                    progress?.Report(msg);

                    // The last error event wins if the tool emits several.
                    if (parsed.Kind == "error") errorMessage = parsed.Text;
                    // A reported exit code takes precedence over the process exit code only for
                    // the value returned, not for deciding success.
                    if (parsed.ExitCode is { } code) reportedExitCode = code;
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("'networks import' was cancelled; killing the process tree.");
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            await WaitForExitOrKill(process, cts.Token, "networks import");
            var stderr = await stderrTask;
            var exitCode = reportedExitCode ?? process.ExitCode;

            // Success needs both a zero process exit code and no error event; an error line with
            // exit code 0 still counts as failure.
            var success = process.ExitCode == 0 && errorMessage is null;
            // Example: exit 1 with no error event and empty stderr gives "The import failed with
            // exit code 1.".
            if (!success && errorMessage is null)
            {
                // No structured error event: fall back to stderr, or to the exit code if stderr is empty.
                errorMessage = string.IsNullOrWhiteSpace(stderr)
                    ? $"The import failed with exit code {exitCode}."
                    : stderr.Trim();
            }

            // Messages are returned even on failure so the caller can show everything the tool
            // printed.
            return new ProviderImportResult(success, messages,
                ErrorMessage: success ? null : errorMessage,
                ExitCode: exitCode);
        }
        finally
        {
            TryDelete(tmp);
        }
    }

    /// <summary>Returns the pelsara-zero.exe path, or throws if unavailable.</summary>
    private string RequireAvailable()
    {
        var path = LocateExe(logger);
        if (path is null)
            throw new PelsaraZeroUnavailableException(
                "pelsara-zero is not installed (pelsara-zero.exe was not found).");

        // The executable alone is not enough; the tool's commands are only attempted against a
        // running service.
        if (!PelsaraZeroStatus.IsRunning(logger))
            throw new PelsaraZeroUnavailableException("The pelsara-zero service is not running.");

        return path;
    }

    /// <summary>
    /// Lookup order: environment override, the running instance's path, the default install folder,
    /// then PATH; each candidate except the last must exist on disk.
    /// </summary>
    private static string? LocateExe(ILogger? log = null)
    {
        var overridePath = Environment.GetEnvironmentVariable(ExeOverrideEnvVar);
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            log?.LogDebug("Using pelsara-zero override from {EnvVar}: {Path}", ExeOverrideEnvVar, overridePath);
            return overridePath;
        }

        var runningPath = PelsaraZeroStatus.GetRunningExePath(log);
        if (!string.IsNullOrWhiteSpace(runningPath) && File.Exists(runningPath))
        {
            log?.LogDebug("Using the running pelsara-zero instance: {Path}", runningPath);
            return runningPath;
        }

        // Standard install location
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var defaultPath = Path.Combine(programFiles, "pelsara", "zero", "bin", ExeName);
        if (File.Exists(defaultPath)) return defaultPath;

        // Fall back to PATH lookup
        return FilePathHelper.GetFullPathFromWindows(ExeName);
    }

    private static Process StartProcess(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each argument separately, so temp paths containing spaces reach the
        // tool intact.
        foreach (var a in args) psi.ArgumentList.Add(a);

        var process = new Process { StartInfo = psi };
        process.Start();
        return process;
    }

    /// <summary>
    /// Waits for the process to exit, killing its whole tree if the timeout/cancellation fires first so a
    /// hung 'pelsara-zero ...' child can never stall the caller. 'WaitForExitAsync' alone, when its token
    /// fires, throws but would leave the child running.
    /// </summary>
    private async Task WaitForExitOrKill(Process process, CancellationToken token, string operation)
    {
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("'{Operation}' timed out or was cancelled; killing the process tree.", operation);
            // Kill failures, such as the process having already exited, are swallowed so the
            // original cancellation is what propagates.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        // Deletion is best effort; a leftover temp file must not mask the operation's own result
        // or exception.
        try { File.Delete(path); } catch { }
    }

    /// <summary>Parses one NDJSON line, or returns null if it is not valid JSON.</summary>
    private static ParsedLine? TryParseLine(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A JSON line without an object "type" property is treated like non-JSON and kept as a
            // raw info line.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeEl))
                return null;

            // A null "type" value falls back to "info".
            var kind = typeEl.GetString() ?? "info";
            int? exitCode = root.TryGetProperty("exit_code", out var codeEl) && codeEl.TryGetInt32(out var code)
                ? code
                : null;

            // The text property depends on the event type: "error" and "result" events carry their
            // own property, all others use "message".
            var text = kind switch
            {
                "error" => GetString(root, "error"),
                "result" => GetString(root, "result"),
                _ => GetString(root, "message"),
            };

            // Missing or non-string text becomes empty rather than null so ImportMessage always
            // gets a string.
            return new ParsedLine(kind, text ?? "", exitCode);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetString(JsonElement root, string property) =>
        root.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private record ParsedLine(string Kind, string Text, int? ExitCode);
}
