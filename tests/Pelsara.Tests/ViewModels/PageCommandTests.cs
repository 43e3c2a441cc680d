using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.Pages.Genes;
using Pelsara.App.ViewModels.Pages.Identities;
using Pelsara.App.ViewModels.Pages.Projects;
using Pelsara.ConfigModel.Catlets;

namespace Pelsara.Tests.ViewModels;

/// <summary>Commands the browser pages send, through the page view models to the services.</summary>
public class PageCommandTests
{
    [Fact]
    public async Task The_dashboard_completes_setup_once_and_reports_the_connection()
    {
        using var p = new PageHarness();
        var home = p.Page<DashboardViewModel>();
        Assert.False(PageHarness.View(home)["connection_configured"]!.GetValue<bool>());
        await p.H.Connect();
        home.HandleCommand("complete_setup", null!);
        var view = PageHarness.View(home);
        Assert.True(view["setup_completed"]!.GetValue<bool>());
        Assert.True(view["connection_configured"]!.GetValue<bool>());
        Assert.Single(p.OfType<PageStateChanged>());
        p.H.Restart();
        Assert.True(p.H.Settings.SetupCompleted);
    }

    [Theory]
    [InlineData("true", true, 1)]
    [InlineData("false", false, 0)]    // unchanged: nothing saved, nobody told
    [InlineData("perhaps", false, 0)]  // not a boolean: ignored
    public void Analytics_opt_out_is_saved_and_announced_only_on_a_change(string data, bool optedOut, int announced)
    {
        using var p = new PageHarness();
        p.CreateViewModel<DashboardViewModel>().HandleCommand("set_analytics_opt_out", data);
        Assert.Equal(announced, p.OfType<AccountChanged>().Count());
        p.H.Restart();
        Assert.Equal(optedOut, p.H.Settings.AnalyticsOptOut);
    }

    /// <summary>A deployed catlet's genes: both are in use, so deleting one fails and a cleanup removes none.</summary>
    private static async Task<(GenesViewModel, string)> GenesInUse(PageHarness p)
    {
        await p.H.Connect();
        var deploy = await new CatletDeploymentService(p.H.Reader, p.H.Monitor,
                NullLogger<CatletDeploymentService>.Instance, p.H.Env)
            .DeployCatlet(new CatletConfig { Name = "db", Parent = "acme/ubuntu/1.0" }, new Dictionary<string, string>(), default);
        await p.H.Completed(deploy.Id);
        var genes = p.Page<GenesViewModel>();
        await p.Get<IGeneReaderService>().RefreshLocalGenes(default);
        return (genes, genes.LocalGenes.Single(g => g.Name == "catlet").Id);
    }

    [Theory]
    [InlineData("delete_gene", "Delete gene", true)]
    [InlineData("cleanup_unused", "Clean up unused genes", false)]
    public async Task A_confirmed_gene_job_is_tracked_until_it_completes(string command, string title, bool fails)
    {
        using var p = new PageHarness();
        var (genes, geneId) = await GenesInUse(p);
        genes.HandleCommand(command, geneId);
        Assert.Equal(title, p.Answer(confirm: true).Title);

        var expected = command == "delete_gene" ? geneId : "ALL";
        string? operationId = null;
        await PageHarness.Until(() =>
            PageHarness.View(genes)["pending_operations"]!.AsArray() is [var op] &&
            op!["gene_id"]!.GetValue<string>() == expected &&
            (operationId = op["operation"]!["id"]!.GetValue<string>()) != null);
        Assert.Equal(!fails, (await p.H.Completed(operationId!)).Success);

        await PageHarness.Until(() => PageHarness.View(genes)["pending_operations"]!.AsArray().Count == 0);
        var view = PageHarness.View(genes);
        Assert.Equal(fails ? [expected] : [], view["failed_operations"]!.AsArray().Select(o => o!["gene_id"]!.GetValue<string>()));
        Assert.Equal(2, genes.LocalGenes.Count);
    }

    [Fact]
    public async Task A_cancelled_gene_dialog_starts_nothing_and_a_vanished_gene_reports_an_error()
    {
        using var p = new PageHarness();
        var (genes, geneId) = await GenesInUse(p);
        genes.HandleCommand("cleanup_unused", null!);
        p.Answer(confirm: false);
        genes.HandleCommand("delete_gene", "no-such-gene");
        Assert.Contains("\"no-such-gene\"", (string)p.Answer(confirm: true).Content); // no name known: the raw id

        await PageHarness.Until(() => p.OfType<ApplicationError>().Any());
        Assert.Equal("genes", p.OfType<ApplicationError>().Single().Scope);
        Assert.Empty(PageHarness.View(genes)["pending_operations"]!.AsArray());
    }

    [Fact]
    public async Task A_new_project_is_created_on_the_connection_and_the_page_goes_back()
    {
        using var p = new PageHarness();
        await p.H.Connect();
        var page = p.CreateViewModel<NewProjectViewModel>();
        page.HandleCommand("create_project", """{"name":" web "}""");
        await PageHarness.Until(() => p.OfType<NavigateBackMessage>().Any());
        Assert.Contains(await p.Get<IProjectManagementService>().GetProjects(p.H.Factory()), x => x.Name == "web");
        Assert.False(page.IsCreating);
    }

    [Theory]
    [InlineData(false, """{"name":"web"}""", "No connection is selected.")]
    [InlineData(true, """{"name":"default"}""", "already")] // the name is taken
    [InlineData(true, "{not json", "")]
    public async Task A_project_that_cannot_be_created_is_reported_and_the_page_stays(bool connected, string request, string error)
    {
        using var p = new PageHarness();
        if (connected) await p.H.Connect();
        p.CreateViewModel<NewProjectViewModel>().HandleCommand("create_project", request);
        await PageHarness.Until(() => p.OfType<ApplicationError>().Any());
        var sent = p.OfType<ApplicationError>().Single();
        Assert.Contains(error, sent.Exception.Message);
        Assert.Equal("new-project", sent.Scope);
        Assert.Empty(p.OfType<NavigateBackMessage>());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_new_client_shows_its_key_once_or_becomes_a_connection(bool addAsConnection)
    {
        using var p = new PageHarness();
        await p.H.Connect();
        p.Page<NewIdentityClientViewModel>().HandleCommand("create_client",
            $$"""{"name":"ci","scopes":["compute:read"],"add_as_connection":{{(addAsConnection ? "true" : "false")}},"set_as_default":false}""");

        if (addAsConnection)
        {
            await PageHarness.Until(() => p.OfType<NavigateBackMessage>().Any());
            Assert.Empty(p.Dialogs);
            Assert.Contains(p.H.Reader.Clients, c => c.Name == "ci (default)" && !c.IsDefault);
            return;
        }
        await PageHarness.Until(() => !p.Dialogs.IsEmpty);
        var secret = Assert.IsType<ShowClientSecretContent>(p.Dialogs.Single().Content);
        Assert.Equal(("Client created", "ShowClientSecretTemplate"), (p.Dialogs.Single().Title, p.Dialogs.Single().ContentTemplateKey));
        Assert.Contains("PRIVATE KEY", secret.Key);
        Assert.Equal((p.H.Identity.ToString(), p.H.Compute.ToString()), (secret.IdentityEndpoint, secret.ComputeEndpoint));
        Assert.DoesNotContain(p.H.Reader.Clients, c => c.Id == secret.ClientId);
        Assert.Empty(p.OfType<NavigateBackMessage>());
        p.Answer(confirm: true);
        Assert.Single(p.OfType<NavigateBackMessage>());
    }
}
