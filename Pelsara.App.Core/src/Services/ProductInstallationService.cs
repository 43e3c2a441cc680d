/*
 * Downloads a product archive into the temp directory and then runs a PowerShell installation
 * script against it, reporting every state change through a caller-supplied callback whose return
 * value becomes the new state. DownloadAndInstallProduct chains DownloadProduct and
 * InstallProduct, which share the _tempPaths map keyed by "Product_Component": DownloadProduct
 * fills it and InstallProduct reads and clears it, so installing a key that was never downloaded
 * throws. Downloads are tried up to five times, are checked against an optional SHA-256 checksum,
 * and can reuse an earlier file that still matches it. Script output is filtered and merged into
 * the state's message list by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace Pelsara.App.Services;

public class ProductInstallationService : IProductInstallationService
{
    private IPowershellScriptHost _powershellScriptHost;
    private ILogger _logger;
    /// <summary>
    /// Maps "Product_Component" to the zip path in the temp directory; entries outlive a single
    /// call, so a later download of the same component can reuse a file that was already verified.
    /// </summary>
    private readonly Dictionary<string, string> _tempPaths;


    public ProductInstallationService(
        IPowershellScriptHost powershellScriptHost,
        ILogger logger)
    {
        _powershellScriptHost = powershellScriptHost;
        _logger = logger;
        _tempPaths = new Dictionary<string, string>();
    }


    public async ValueTask<object?[]> RunInstallScript(
        InstallationState state,
        string installationScript,
        Dictionary<string, object?>? parameters,
        Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken)
    {

            // The host's result array is returned unchanged; the callback below runs once per
            // script message and reassigns the captured state, so each message builds on the state
            // left by the previous one.
            return await _powershellScriptHost.RunScript(installationScript,  parameters,
                (message) =>
                {
                    if (string.IsNullOrWhiteSpace(message.Message))
                        return;
                    _logger.LogDebug("Installation message: {Message}", message.Message);

                    // Messages that mention NoRestart are logged but never added to the state.
                    if(message.Message.Contains("NoRestart"))
                        return;

                    // Plain messages whose text contains "Error:" are promoted to errors before
                    // they are stored.
                    if(message.Type== InstallationMessageType.Message &&message.Message.Contains("Error:"))
                        message.Type = InstallationMessageType.Error;

                    // Keeps one message per key: an existing entry with the same key is removed
                    // and the new one appended, so an updated message moves to the end of the
                    // list.
                    if (state.Messages
                        .FirstOrDefault(x => x.Key == message.Key) is not null)
                        state = state with { Messages = state.Messages.Where(x=>x.Key != message.Key).ToArray() };
                    state = state with { Messages = state.Messages.Append(message).ToArray() };
                    // The callback's return value replaces the local state, so later messages
                    // build on whatever the caller returned.
                    state = reportProgress(state);

                },
            cancellationToken: cancellationToken);
    }


    public async ValueTask DownloadAndInstallProduct(
        ProductFileInfo productFile,
        string installationScript, 
        InstallationState initialState,
        Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken)
    {
        var state = initialState;

        // The state returned by the download, with its step, progress and messages, becomes the
        // starting state of the install.
        state = await DownloadProduct(productFile, state, reportProgress, cancellationToken);

        await InstallProduct(installationScript, productFile, state, reportProgress, cancellationToken);

    }

    private async Task<InstallationState> DownloadProduct(
        ProductFileInfo productFile,
        InstallationState initialState,
        Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken)
    {
        var tryNo = 0;
        var state = initialState;
        
        // Up to five tries; every exception, including checksum failures and cancellation, is
        // caught below and counted, and after the fifth failure the IOException at the end is
        // thrown.
        while (tryNo < 5)
        {
            try
            {
                tryNo++;

                var appName = $"{productFile.Product}_{productFile.Component}";

                _logger.LogInformation("Downloading {AppName}", appName);

                string? downloadPath;

                // First download of this component records its temp path, e.g. Product "A" and
                // Component "B" give A_B.zip under Path.GetTempPath().
                if (!_tempPaths.TryGetValue(appName, out downloadPath))
                {
                    var tempPath = Path.GetTempPath();
                    downloadPath = Path.Combine(tempPath, $"{appName}.zip");
                    _tempPaths.Add(appName, downloadPath);
                }
                else
                {
                    // A recorded file is reused only when a checksum is given and matches; with no
                    // checksum the file is downloaded again and overwritten.
                    if (File.Exists(downloadPath))
                    { 
                        if(!string.IsNullOrWhiteSpace(productFile.Sha256Checksum))
                        {
                            using var sha256 = SHA256.Create();
                            await using var hashStream = File.OpenRead(downloadPath);
                            var hash = await sha256.ComputeHashAsync(hashStream);
                            // BitConverter yields text like "AB-CD-..."; removing the dashes and
                            // lowercasing both sides makes the comparison independent of the
                            // checksum's letter case.
                            if (BitConverter.ToString(hash).Replace("-", "")
                                    .ToLowerInvariant() == productFile.Sha256Checksum.ToLowerInvariant())
                                return state;

                            _logger.LogWarning("Hash mismatch for file {DownloadPath}", downloadPath);
                            try
                            {
                                // The hash stream keeps the file open until the end of its scope,
                                // so it is closed first to allow the delete.
                                hashStream.Close();
                                File.Delete(downloadPath);
                                _tempPaths.Remove(appName);
                            }
                            catch
                            {
                                _logger.LogWarning("Failed to delete corrupted file {DownloadPath}", downloadPath);
                            }
                        }
                    }
                }
                state = state.SetStep(InstallationStep.Download);
                state = reportProgress(state);


                _logger.LogInformation("Downloading {AppName} from {DownloadUrl}", appName, productFile.Url);

                // Download the file with progress tracking
                if (productFile.Url is null)
                    throw new Exception("Download URL missing.");

                using var downloadClient = new HttpClient();
                // Reading only the headers first lets the body be streamed to disk in 8 KB chunks
                // instead of being buffered whole.
                using var response = await downloadClient.GetAsync(productFile.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header totalSize is 0, which suppresses intermediate
                // progress; only the final 1.0 is reported.
                var totalSize = response.Content.Headers.ContentLength ?? 0;
                await using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create truncates any earlier file at the same path.
                await using var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var totalRead = 0L;
                var readCount = 0L;

                var buffer = new byte[8192];
                var isMoreToRead = true;

                do
                {
                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (read == 0)
                        isMoreToRead = false;
                    else
                    {
                        await fileStream.WriteAsync(buffer, 0, read);

                        totalRead += read;
                        readCount++;

                        // Progress is reported every 1000 reads, at most about 8 MB apart; e.g.
                        // 1000 full reads of a 40,960,000-byte file give 8,192,000 / 40,960,000 =
                        // 0.2.
                        if (readCount % 1000 == 0 && totalSize > 0)
                        {
                            var progress = 1d * totalRead / totalSize;
                            state = state with { Progress = progress, Step = InstallationStep.Download};
                            state = reportProgress(state);
                        }
                    }
                } while (isMoreToRead);

                if (!string.IsNullOrWhiteSpace(productFile.Sha256Checksum))
                {
                    // The write stream is still in scope and was opened with FileShare.None, so it
                    // must be flushed and closed before the file can be reopened for hashing.
                    await fileStream.FlushAsync();
                    fileStream.Close();

                    using var sha256 = SHA256.Create();
                    string downloadedHash;
                    await using (var hashStream = File.OpenRead(downloadPath))
                    {
                        var hash = await sha256.ComputeHashAsync(hashStream);
                        downloadedHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }

                    // On a mismatch the file is deleted and the throw is caught below, which
                    // starts another try.
                    if (downloadedHash != productFile.Sha256Checksum.ToLowerInvariant())
                    {
                        _logger.LogWarning("Hash mismatch for file {DownloadPath}", downloadPath);
                        File.Delete(downloadPath);
                        throw new InvalidDataException($"Checksum verification failed for downloaded file of {appName}.");
                    }
                }

                state = state with { Progress = 1d };
                state = reportProgress(state);

                // A hash mismatch above removed the entry; the install step reads the path from it.
                _tempPaths[appName] = downloadPath;
                _logger.LogInformation("Downloaded {AppName} to {DownloadPath}", appName, downloadPath);

                return state;
            }
            catch (Exception ex)
            {
                // The error replaces the whole message list instead of being appended to it, and
                // the failed attempt is reported before the next try.
                state = state with
                {
                    Messages =
                    [
                        new InstallationMessage
                        {
                            Type = InstallationMessageType.Error,
                            Message = ex.Message
                        }
                    ]
                };
                state = reportProgress(state);
            }
        }

       throw new IOException("Failed to download installation file. Please check network and proxy settings and try again later");

    }

    private async Task InstallProduct(
        string installationScript, 
        ProductFileInfo productFile,
        InstallationState state, 
        Func<InstallationState, InstallationState> reportProgress,
        CancellationToken cancellationToken)
    {
        // The step switches to Install and is reported before the script runs.
        state = state.SetStep(InstallationStep.Install);
        state = reportProgress(state);

        var appName = $"{productFile.Product}_{productFile.Component}";

        _logger.LogInformation("Installing {AppName}", appName);

        // Throws KeyNotFoundException if DownloadProduct did not record this component.
        var downloadedFile = _tempPaths[appName];

        // The local file path is passed to the script under the parameter name DownloadUrl.
        await RunInstallScript(state,
            installationScript,
            new Dictionary<string, object?>
            {
                { "DownloadUrl", downloadedFile }
            }, reportProgress, cancellationToken);
        // Cleanup runs only after the script returns; if the script throws, the entry and the file
        // stay behind.
        _tempPaths.Remove(appName);
        if (File.Exists(downloadedFile))
        {
            File.Delete(downloadedFile);
        }
    }
}
