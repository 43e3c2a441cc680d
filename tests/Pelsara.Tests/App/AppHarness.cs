using System.Collections.Concurrent;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;

namespace Pelsara.Tests.AppCore;

/// <summary>DefaultEnvironment (as ClientEnvironment extends it) over a temporary configuration root.</summary>
sealed class TestEnvironment(string root, bool admin) : DefaultEnvironment
{
    public override string ConfigurationRoot => root;
    public override bool IsWindowsAdminUser => admin;
}

/// <summary>
/// The services as Bootstrapper joins them (settings file, configuration reader, connections,
/// operation monitor), over a temporary folder and a compute/identity site of their own.
/// </summary>
sealed class AppHarness : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("pelsara-app-").FullName;
    public readonly string Site = Guid.NewGuid().ToString("N")[..12];
    public readonly bool Admin;
    public readonly TestEnvironment Env;
    public readonly IMessenger Messenger = new WeakReferenceMessenger();
    public readonly SystemInfoService SystemInfo = new(new PackageInfo("unpacked", "1.0.0"), NullLogger.Instance);
    public AppSettings Settings = null!;
    public PelsaraConfigurationReaderService Reader = null!;
    public ConnectionManagementService Connections = null!;
    public OperationMonitorService Monitor = null!;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<OperationCompleted>> _done = new();

    public AppHarness(bool admin = false, params string[] installedApps)
    {
        Admin = admin;
        Env = new TestEnvironment(Path.Combine(Dir, "config"), admin);
        SystemInfo.SetSystemInfo(new SystemInfo("Windows 11 Pro", false, "x64", 8, 16L << 30, installedApps,
            true, true, true, true, false, ["10.0.0.0/16"], null, false, null, null, "1.0.0", "10.0.22631"));
        Messenger.Register<AppHarness, OperationCompleted>(this, (h, m) => h.Done(m.Operation.Id).TrySetResult(m));
        Restart();
    }

    public Uri Compute => new($"http://compute-{Site}.test/");
    public Uri Identity => new($"http://identity-{Site}.test/");

    /// <summary>A start of the app: settings read again from their file, fresh services.</summary>
    public void Restart()
    {
        Settings = new AppSettings(new FileSettingsBackend(Dir, Site));
        Reader = new PelsaraConfigurationReaderService(new UserInfo(null, Admin, Admin), Settings, Messenger,
            NullLogger.Instance, Env, SystemInfo);
        Reader.Initialize();
        Connections = new ConnectionManagementService(Env, Reader, NullLogger<ConnectionManagementService>.Instance);
        Monitor?.Dispose();
        Monitor = NewMonitor(Messenger);
    }

    public OperationMonitorService NewMonitor(IMessenger messenger) =>
        new(Reader, Env, messenger, NullLogger<OperationMonitorService>.Instance);

    public static string Pem()
    {
        using var rsa = RSA.Create(2048);
        return rsa.ExportRSAPrivateKeyPem();
    }

    /// <summary>Adds a client to the "default" configuration as the new-connection page does; it becomes current.</summary>
    public async Task<string> Connect(string id = "c1", bool setAsDefault = true)
    {
        var client = await Connections.AddProvidedClientAsync(id, id + "-name", Pem(), Identity, Compute,
            setAsDefault, CancellationToken.None);
        Assert.NotNull(client);
        return ConnectionScope.Key("default", id);
    }

    public ComputeClientsFactory Factory() =>
        new(new PelsaraComputeClientOptions(Reader.GetCurrentCredentials()!), Compute);

    /// <summary>The OperationCompleted the monitor sends for an operation.</summary>
    public Task<OperationCompleted> Completed(string operationId) =>
        Done(operationId).Task.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>Waits for an untracked operation as the pages do (OperationExtensions).</summary>
    public async Task<Operation> Finish(Operation operation) =>
        (await Factory().CreateOperationsClient().WaitForCompletionAsync(operation.Id, CancellationToken.None))!;

    /// <summary>Ends an untracked operation on the stand-in at once: its second read does the work.</summary>
    public void End(string operationId)
    {
        var operations = Factory().CreateOperationsClient();
        for (var i = 0; i < 2; i++) operations.GetAsync(operationId).GetAwaiter().GetResult();
    }

    private TaskCompletionSource<OperationCompleted> Done(string id) =>
        _done.GetOrAdd(id, _ => new TaskCompletionSource<OperationCompleted>(TaskCreationOptions.RunContinuationsAsynchronously));

    public void Dispose()
    {
        Monitor.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
