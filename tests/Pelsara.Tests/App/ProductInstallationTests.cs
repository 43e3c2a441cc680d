/*
 * Serves a three-byte archive from a local HttpListener and runs ProductInstallationService twice.
 * The first run uses a script host that fails, which leaves the download cached in the temp
 * folder. The cached file is then overwritten, and the second run uses a host that succeeds. The
 * mismatched checksum makes the service download again, and the cached file is gone after the
 * successful install.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.Installations;
using Pelsara.Tests.AppHost;

namespace Pelsara.Tests.AppCore;

public class ProductInstallationTests
{
    [Fact]
    public async Task A_cached_archive_whose_checksum_no_longer_matches_is_downloaded_again_and_installed()
    {
        byte[] archive = [1, 2, 3];
        // Port 0 lets the OS pick a free port, which is released again for HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(archive);
                context.Response.Close();
            }
        });

        // A fresh component name makes the cache path, pelsara_{component}.zip in the temp folder,
        // unique to this run.
        var component = Guid.NewGuid().ToString("N");
        var file = new ProductFileInfo
        {
            Url = $"http://localhost:{port}/a.zip", Product = "pelsara", Component = component,
            Sha256Checksum = Convert.ToHexString(SHA256.HashData(archive)),
        };
        var host = new ScriptOutput { Failure = new InvalidOperationException("script failed") };
        var service = new ProductInstallationService(host, NullLogger.Instance);
        var state = new InstallationState(InstallationStep.None, [], 0);

        // The failed script keeps the download for the next install, which finds it corrupted.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.DownloadAndInstallProduct(file, "", state, s => s, CancellationToken.None).AsTask());
        var cached = Path.Combine(Path.GetTempPath(), $"pelsara_{component}.zip");
        await File.WriteAllTextAsync(cached, "corrupted");
        host.Failure = null;

        await service.DownloadAndInstallProduct(file, "", state, s => s, CancellationToken.None);

        Assert.False(File.Exists(cached));
    }
}
