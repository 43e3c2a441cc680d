/*
 * Drives the gene, project and virtual-disk services through the AppHarness connection. Gene and
 * disk operations return operation ids that h.Completed waits on, and the reader services are
 * refreshed afterwards to see the result. ProjectManagementService instead takes a client factory
 * on every call and returns operations that h.Finish waits out. The gene test repeats the catlet
 * test's pattern: GenesChanged is used to end a cleanup and queue a refresh while another refresh
 * is running.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;

namespace Pelsara.Tests.AppCore;

/// <summary>Genes, projects and virtual disks of the current connection.</summary>
public class ComputeResourceTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private const string ReaderRole = "47982531-a6d2-41e4-ad6c-d5023deb7710";

    [Fact]
    public async Task Genes_are_listed_an_unused_one_deleted_and_the_rest_cleaned_up()
    {
        using var h = new AppHarness();
        await h.Connect();
        var genes = new GeneReaderService(h.Reader, NullLogger.Instance, h.Env, h.Messenger);
        var geneOps = new GeneOperationService(h.Reader, h.Monitor, NullLogger.Instance, h.Env);
        var catletOps = new CatletOperationService(h.Reader, h.Monitor, NullLogger<CatletOperationService>.Instance, h.Env);
        // Deploying from parent acme/ubuntu/1.0 fills the local gene list with the catlet and sda
        // genes asserted below.
        var deploy = await new CatletDeploymentService(h.Reader, h.Monitor, NullLogger<CatletDeploymentService>.Instance, h.Env)
            .DeployCatlet(new CatletConfig { Name = "db", Parent = "acme/ubuntu/1.0" }, new Dictionary<string, string>(), Ct);
        var catletId = (await h.Completed(deploy.Id)).Operation.CatletId!;

        await genes.RefreshLocalGenes(Ct);
        // Order() makes the comparison independent of listing order.
        Assert.Equal(["catlet", "sda"], genes.LocalGenes.Select(g => g.Name).Order());
        var catletGene = genes.LocalGenes.Single(g => g.Name == "catlet");
        Assert.False((await h.Completed((await geneOps.DeleteGene(catletGene.Id)).Id)).Success); // still in use

        // The catlet is deleted first, and then the same gene delete succeeds. Only the catlet
        // gene was removed, so sda alone is left.
        await h.Completed((await catletOps.DeleteCatlet(catletId)).Id);
        Assert.True((await h.Completed((await geneOps.DeleteGene(catletGene.Id)).Id)).Success);
        await genes.RefreshLocalGenes(Ct);
        Assert.Equal("sda", genes.LocalGenes.Single().Name);

        // The cleanup ends after a refresh has listed the genes; its completion asks for a refresh.
        var cleanup = await geneOps.CleanupUnusedGenes();
        // As in the catlet test, queued lets the handler start only one refresh, from the first
        // non-loading notification.
        Task? queued = null;
        h.Messenger.Register<AppHarness, GenesChanged>(h, (_, m) =>
        {
            if (m.Loading || queued is not null) return;
            h.End(cleanup.Id);
            queued = genes.RefreshLocalGenes(Ct);
        });
        await genes.RefreshLocalGenes(Ct);
        await queued!;
        // The list is empty after the queued refresh. The cleanup's own success is confirmed only
        // afterwards.
        Assert.Empty(genes.LocalGenes);
        Assert.True((await h.Completed(cleanup.Id)).Success);
    }

    [Fact]
    public async Task Projects_are_created_taken_names_reported_networks_edited_members_managed_and_deleted()
    {
        using var h = new AppHarness();
        await h.Connect();
        // The service holds no connection. Every call gets the factory built from the current
        // connection.
        var projects = new ProjectManagementService(NullLogger.Instance);
        var factory = h.Factory();

        // A null result would make Status null and fail this check, so the check also proves that
        // an operation came back.
        Assert.Equal(OperationStatus.Completed, (await projects.CreateProject(factory, "web", Ct))?.Status);
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => projects.CreateProject(factory, "web", Ct));
        Assert.Contains("already been created by someone else", taken.Message);
        // The pre-existing default project is listed next to the new one.
        Assert.Equal(["default", "web"], (await projects.GetAvailableProjects(factory, Ct)).Select(p => p.Name).Order());
        var web = (await projects.GetProjects(factory, Ct)).Single(p => p.Name == "web");

        Assert.Contains("project: web", projects.SerializeNetworkConfigYaml(await projects.GetNetworkConfig(factory, web.Id, Ct)));
        // The submitted YAML names a different project. The reload below still shows project: web
        // with the new address, so saving is expected to keep the project id it was called with,
        // not the name in the text.
        var save = await projects.SaveNetworkConfig(factory, "web", web.Id,
            "project: elsewhere\nnetworks:\n- name: default\n  address: 10.5.0.0/24\n", Ct);
        Assert.Equal(OperationStatus.Completed, (await h.Finish(save)).Status);
        var yaml = projects.SerializeNetworkConfigYaml(await projects.GetNetworkConfig(factory, web.Id, Ct));
        Assert.Contains("project: web", yaml);
        Assert.Contains("10.5.0.0/24", yaml);

        // The member is added by role id, and GetMembers is expected to report it under the role
        // name reader.
        await h.Finish(await projects.AddMember(factory, web.Id, "ops-team", ReaderRole, Ct));
        var member = (await projects.GetMembers(factory, web.Id, Ct)).Single(m => m.MemberId == "ops-team");
        Assert.Equal("reader", member.RoleName);
        await h.Finish(await projects.RemoveMember(factory, web.Id, member.Id, Ct));
        // After the removal only c1, which the project already had, is left.
        Assert.Equal(["c1"], (await projects.GetMembers(factory, web.Id, Ct)).Select(m => m.MemberId));

        Assert.Equal(OperationStatus.Completed, (await h.Finish(await projects.DeleteProject(factory, web.Id, Ct))).Status);
        Assert.DoesNotContain(await projects.GetProjects(factory, Ct), p => p.Name == "web");
    }

    [Fact]
    public async Task Virtual_disks_are_created_listed_and_deleted()
    {
        using var h = new AppHarness();
        await h.Connect();
        var volumes = new VolumeOperationService(h.Reader, h.Monitor, h.Env);
        var disks = new VirtualDiskReaderService(h.Reader, NullLogger.Instance, h.Env, h.Messenger);
        // Single() assumes the connection starts with exactly one project.
        var project = (await new ProjectManagementService(NullLogger.Instance).GetProjects(h.Factory(), Ct)).Single();

        // Store and environment left blank: the server's defaults apply.
        var create = await volumes.CreateVirtualDisk(project.Id, "data", "", 10, "", " ");
        Assert.True((await h.Completed(create.Id)).Success);
        await disks.RefreshVirtualDisks(Ct);
        var disk = Assert.Single(disks.VirtualDisks);
        Assert.Equal((10L << 30, "default", "default"), (disk.Value.SizeBytes, disk.Value.DataStore, disk.Value.Environment));

        Assert.True((await h.Completed((await volumes.DeleteVirtualDisk(disk.Id)).Id)).Success);
        await disks.RefreshVirtualDisks(Ct);
        Assert.Empty(disks.VirtualDisks);
    }
}
