using System.ComponentModel;
using System.Text.Json;
using Pelsara.App.Dependencies;
using Pelsara.GuestServices.DevTunnels.Ssh.Extensions;

namespace Pelsara.Tests;

public class SmallPartsTests
{
    // The embedded installer is found and written out; only starting it fails here (no Windows).
    [Fact]
    public async Task InstallVcRuntime_writes_the_embedded_installer_and_tries_to_start_it()
    {
        await Assert.ThrowsAsync<Win32Exception>(DependencyInstaller.InstallVcRuntime);
    }

    [Fact]
    public void FileTransferOptions_serialize_camel_case_names()
    {
        var json = JsonSerializer.Serialize(new { FilePath = "a", ChunkSize = 1 }, SshExtensionUtils.FileTransferOptions);
        Assert.Equal("{\"filePath\":\"a\",\"chunkSize\":1}", json);
    }
}
