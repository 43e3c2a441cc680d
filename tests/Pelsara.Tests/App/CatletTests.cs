/*
 * Drives the three catlet services through the AppHarness connection. CatletDeploymentService
 * checks variables and starts deploy and update operations, CatletOperationService starts stop,
 * start and delete operations, and CatletReaderService lists the catlets. Each operation is
 * awaited through h.Completed before RefreshCatlets, so each listing shows the ended operation.
 * The second test uses CatletsChanged notifications to end an operation and ask for a refresh
 * while a refresh is running. It then moves the reader's current client away and back after
 * Initialize.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.Tests.ViewModels;
using CatletStopMode = Pelsara.ComputeClient.Models.CatletStopMode;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Variables;

namespace Pelsara.Tests.AppCore;

public class CatletTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task A_catlet_is_deployed_with_variables_listed_updated_stopped_started_and_deleted()
    {
        using var h = new AppHarness();
        await h.Connect();
        var deployment = new CatletDeploymentService(h.Reader, h.Monitor, NullLogger<CatletDeploymentService>.Instance, h.Env);
        var operations = new CatletOperationService(h.Reader, h.Monitor, NullLogger<CatletOperationService>.Instance, h.Env);
        var reader = new CatletReaderService(h.Reader, h.SystemInfo, h.Monitor, NullLogger.Instance, h.Env, h.Messenger);
        // Config() builds a new config on every call. The two rejected deployments below exercise
        // both rules: "many" fails the Number type of count, and leaving out label fails Required.
        // Each exception names the variable that broke the rule.
        CatletConfig Config() => new()
        {
            Name = "web",
            Variables =
            [
                new VariableConfig { Name = "count", Type = VariableType.Number, Required = true },
                new VariableConfig { Name = "label", Required = true },
            ],
        };

        var variables = await deployment.GetDeploymentVariables(Config(), Ct);
        Assert.Equal(["count", "label"], variables.Select(v => v.Name));
        var notNumber = await Assert.ThrowsAsync<VariableValidationException>(() =>
            deployment.DeployCatlet(Config(), new Dictionary<string, string> { ["count"] = "many", ["label"] = "x" }, Ct));
        Assert.Equal("count", notNumber.VariableName);
        var missing = await Assert.ThrowsAsync<VariableValidationException>(() =>
            deployment.DeployCatlet(Config(), new Dictionary<string, string> { ["count"] = "3" }, Ct));
        Assert.Equal("label", missing.VariableName);

        // The operation id is awaited through h.Completed before listing, so the refresh that
        // follows sees the deployed catlet.
        var deploy = await deployment.DeployCatlet(Config(), new Dictionary<string, string> { ["count"] = "3", ["label"] = "blue" }, Ct);
        Assert.True((await h.Completed(deploy.Id)).Success);
        await reader.RefreshCatlets(Ct);
        var catlet = Assert.Single(reader.Catlets);
        Assert.Equal("Running", catlet.Status);
        Assert.Equal("10.0.0.2", catlet.AccessIpV4);
        // The listed catlet already carries its stored config after RefreshCatlets, including the
        // variable value given at deploy time.
        Assert.False(catlet.ConfigLoading);
        Assert.Equal("3", catlet.Config.Variables!.Single(v => v.Name == "count").Value);

        // The update sends only a name and a CPU count of 4, which the refresh after the stop is
        // expected to show.
        var update = await deployment.UpdateCatlet(catlet.Id, new CatletConfig { Name = "web", Cpu = new() { Count = 4 } }, Ct);
        Assert.True((await h.Completed(update.Id)).Success);
        // The completed entry records CatletOperationType.Stop, linking the tracked operation to
        // the kind of request that started it.
        var stop = await operations.StopCatlet(catlet.Id, CatletStopMode.Shutdown);
        Assert.Equal(Pelsara.App.Models.CatletOperationType.Stop, (await h.Completed(stop.Id)).Operation.CatletOperationType);
        await reader.RefreshCatlets(Ct);
        Assert.Equal("Stopped", reader.Catlets.Single().Status);
        Assert.Equal(4, reader.Catlets.Single().Config.Cpu?.Count);

        var start = await operations.StartCatlet(catlet.Id);
        Assert.True((await h.Completed(start.Id)).Success);
        await reader.RefreshCatlets(Ct);
        Assert.Equal("Running", reader.Catlets.Single().Status);

        var delete = await operations.DeleteCatlet(catlet.Id);
        // The delete is checked through the catlet id recorded on its operation rather than
        // through its success flag.
        Assert.Equal(catlet.Id, (await h.Completed(delete.Id)).Operation.CatletId);
        await reader.RefreshCatlets(Ct);
        Assert.Empty(reader.Catlets);
    }

    [Fact]
    public async Task The_list_loads_again_for_a_refresh_asked_while_loading_and_for_a_client_chosen_again()
    {
        using var h = new AppHarness();
        await h.Connect();
        await h.Connections.ClearDefaultAsync("default", Ct);
        var reader = new CatletReaderService(h.Reader, h.SystemInfo, h.Monitor, NullLogger.Instance, h.Env, h.Messenger);
        var deploy = await new CatletDeploymentService(h.Reader, h.Monitor, NullLogger<CatletDeploymentService>.Instance, h.Env)
            .DeployCatlet(new CatletConfig { Name = "web" }, new Dictionary<string, string>(), Ct);
        var id = (await h.Completed(deploy.Id)).Operation.CatletId!;

        // A stop ends after a refresh has listed the catlets; its completion asks for a refresh.
        var stop = (await h.Factory().CreateCatletsClient()
            .StopAsync(id, new Pelsara.ComputeClient.Models.StopCatletRequestBody(CatletStopMode.Shutdown))).Value;
        // queued holds the refresh started inside the handler. The null check lets the handler
        // start only one.
        Task? queued = null;
        // The handler acts on the first published list (Loading false). It ends the stop and asks
        // for another refresh while the first is still running, and that refresh is expected to
        // run rather than be dropped, so the final list shows Stopped.
        h.Messenger.Register<AppHarness, CatletsChanged>(h, (_, m) =>
        {
            if (m.Loading || queued is not null) return;
            h.End(stop.Id);
            queued = reader.RefreshCatlets(Ct);
        });
        await reader.RefreshCatlets(Ct);
        // The handler is expected to have fired during the first refresh, so queued is set by now.
        await queued!;
        Assert.Equal("Stopped", reader.Catlets.Single().Status);

        // No client (the list is cleared), then the same client again.
        reader.Initialize();
        var client = h.Reader.CurrentClient;
        h.Reader.SetCurrentClient(null);
        await PageHarness.Until(() => h.Reader.CurrentClient is null && !reader.Catlets.Any());
        h.Reader.SetCurrentClient(client);
        await PageHarness.Until(() => reader.Catlets.Any());
    }
}
