/*
 * Drives the browser-facing page view models with the command strings and JSON payloads the pages
 * send, and checks what reaches the services and the messenger. Each test builds a PageHarness and
 * usually connects its AppHarness before calling HandleCommand. It then answers dialogs with
 * Answer, polls with Until, or reads the serialized view data through View. Operations are
 * followed by awaiting H.Completed on an operation id, whose result reports Success. Settings are
 * read again after H.Restart to check what was actually saved.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.App.ViewModels.Pages.Genes;
using Pelsara.App.ViewModels.Pages.Identities;
using Pelsara.App.ViewModels.Pages.Projects;
using Pelsara.ComputeClient.Models;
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
        // Before Connect the view reports no configured connection, so the later true value comes
        // from the connection.
        Assert.False(PageHarness.View(home)["connection_configured"]!.GetValue<bool>());
        await p.H.Connect();
        // complete_setup takes no data. It must send exactly one PageStateChanged, and
        // SetupCompleted must still be true after Restart.
        home.HandleCommand("complete_setup", null!);
        var view = PageHarness.View(home);
        Assert.True(view["setup_completed"]!.GetValue<bool>());
        Assert.True(view["connection_configured"]!.GetValue<bool>());
        Assert.Single(p.OfType<PageStateChanged>());
        p.H.Restart();
        Assert.True(p.H.Settings.SetupCompleted);
    }

    /// <summary>
    /// "true" changes the opt-out, so it is saved and announced once. "false" matches the current
    /// value, and "perhaps" does not parse, so neither saves nor announces anything.
    /// </summary>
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
        // Deploys catlet "db" on parent acme/ubuntu/1.0 and waits for that operation before
        // refreshing local genes. The page then lists two genes, and the id of the one named
        // "catlet" is returned for the delete row.
        await p.H.Connect();
        var deploy = await new CatletDeploymentService(p.H.Reader, p.H.Monitor,
                NullLogger<CatletDeploymentService>.Instance, p.H.Env)
            .DeployCatlet(new CatletConfig { Name = "db", Parent = "acme/ubuntu/1.0" }, new Dictionary<string, string>(), default);
        await p.H.Completed(deploy.Id);
        var genes = p.Page<GenesViewModel>();
        await p.Get<IGeneReaderService>().RefreshLocalGenes(default);
        return (genes, genes.LocalGenes.Single(g => g.Name == "catlet").Id);
    }

    /// <summary>
    /// delete_gene on a gene in use asks "Delete gene" and its operation fails. cleanup_unused asks
    /// "Clean up unused genes" and succeeds but removes nothing.
    /// </summary>
    [Theory]
    [InlineData("delete_gene", "Delete gene", true)]
    [InlineData("cleanup_unused", "Clean up unused genes", false)]
    public async Task A_confirmed_gene_job_is_tracked_until_it_completes(string command, string title, bool fails)
    {
        using var p = new PageHarness();
        var (genes, geneId) = await GenesInUse(p);
        genes.HandleCommand(command, geneId);
        Assert.Equal(title, p.Answer(confirm: true).Title);

        // A cleanup is listed under the gene id "ALL" rather than a single gene's id.
        var expected = command == "delete_gene" ? geneId : "ALL";
        string? operationId = null;
        // Polls until exactly one pending operation for the expected id is listed. The assignment
        // inside the condition captures that operation's id for the wait below.
        await PageHarness.Until(() =>
            PageHarness.View(genes)["pending_operations"]!.AsArray() is [var op] &&
            op!["gene_id"]!.GetValue<string>() == expected &&
            (operationId = op["operation"]!["id"]!.GetValue<string>()) != null);
        Assert.Equal(!fails, (await p.H.Completed(operationId!)).Success);

        await PageHarness.Until(() => PageHarness.View(genes)["pending_operations"]!.AsArray().Count == 0);
        var view = PageHarness.View(genes);
        // Once nothing is pending, a failed delete appears under failed_operations with its gene
        // id, while a cleanup leaves that list empty. Both cases still leave two local genes.
        Assert.Equal(fails ? [expected] : [], view["failed_operations"]!.AsArray().Select(o => o!["gene_id"]!.GetValue<string>()));
        Assert.Equal(2, genes.LocalGenes.Count);
    }

    [Fact]
    public async Task A_cancelled_gene_dialog_starts_nothing_and_a_vanished_gene_reports_an_error()
    {
        using var p = new PageHarness();
        var (genes, geneId) = await GenesInUse(p);
        // Declining the cleanup dialog must start nothing, which the empty pending list at the end
        // confirms.
        genes.HandleCommand("cleanup_unused", null!);
        p.Answer(confirm: false);
        genes.HandleCommand("delete_gene", "no-such-gene");
        // An id matching no local gene is shown quoted in the confirmation text.
        Assert.Contains("\"no-such-gene\"", (string)p.Answer(confirm: true).Content); // no name known: the raw id

        // Confirming the unknown delete ends in an ApplicationError scoped "genes" rather than a
        // tracked operation.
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
        // The name " web " is stored as "web". The page goes back, and IsCreating is false again
        // afterwards.
        page.HandleCommand("create_project", """{"name":" web "}""");
        await PageHarness.Until(() => p.OfType<NavigateBackMessage>().Any());
        Assert.Contains(await p.Get<IProjectManagementService>().GetProjects(p.H.Factory()), x => x.Name == "web");
        Assert.False(page.IsCreating);
    }

    /// <summary>
    /// The rows cover no connection ("No connection is selected."), a taken name ("already"), and
    /// malformed JSON, where "" matches any message. Each case is reported as an ApplicationError
    /// scoped "new-project" and never navigates back.
    /// </summary>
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
        // The $$ raw string interpolates only {{...}}, so the JSON's single braces stay literal.
        p.Page<NewIdentityClientViewModel>().HandleCommand("create_client",
            $$"""{"name":"ci","scopes":["compute:read"],"add_as_connection":{{(addAsConnection ? "true" : "false")}},"set_as_default":false}""");

        // With add_as_connection, no dialog is shown and the page goes back at once. The reader
        // then lists a client "ci (default)" that is not the default, matching set_as_default
        // false.
        if (addAsConnection)
        {
            await PageHarness.Until(() => p.OfType<NavigateBackMessage>().Any());
            Assert.Empty(p.Dialogs);
            Assert.Contains(p.H.Reader.Clients, c => c.Name == "ci (default)" && !c.IsDefault);
            return;
        }
        // Without add_as_connection, the key is shown once in a secret dialog carrying both
        // endpoints. The client is not added to the reader's clients, and the page goes back only
        // after the dialog is confirmed.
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

    [Fact]
    public async Task A_rotated_key_is_shown_even_when_the_page_is_left_as_the_list_reloads()
    {
        using var p = new PageHarness();
        await p.H.Connect();
        // The client is created through the service rather than the page, and the list is
        // refreshed so the detail page can find it.
        var created = await p.Get<IIdentityClientOperationService>().CreateClient("ci", ["compute:read"], false, default);
        await p.Get<IIdentityClientReaderService>().RefreshClients(default);
        var page = p.Page<PelsaraClientDetailViewModel>();
        // This recipient disposes the page when IdentityClientsChanged arrives with Loading set.
        // GC.KeepAlive at the end keeps it reachable for the whole test.
        var user = new object(); // leaves the page as the list starts to reload
        p.H.Messenger.Register<object, IdentityClientsChanged>(user, (_, m) => { if (m.Loading) page.Dispose(); });

        page.HandleCommand("rotate_key", created.Id);
        p.Answer(confirm: true);
        // The first dialog is the rotate confirmation and the second shows the new key. IsCreated
        // is false, and the key differs from the one created.
        await PageHarness.Until(() => p.Dialogs.Count == 2);
        var secret = Assert.IsType<ShowClientSecretContent>(p.Dialogs.Last().Content);
        Assert.Equal((created.Id, false), (secret.ClientId, secret.IsCreated));
        Assert.NotEqual(created.Key, secret.Key);
        GC.KeepAlive(user);
    }

    [Fact]
    public async Task A_connection_change_lists_only_the_operations_the_page_started()
    {
        using var p = new PageHarness();
        var key = await p.H.Connect();
        var genes = p.Page<GenesViewModel>();
        // This cleanup is started directly through the genes client, so the page never started it.
        var elsewhere = (await p.H.Factory().CreateGenesClient().CleanupAsync()).Value; // not from this page
        var listed = new ConcurrentQueue<int>();
        var watcher = new object();
        // Whenever pending operations change while some exist, the page receives a client change
        // and its pending count is recorded. Every recorded count must be 0, and NotEmpty proves
        // the handler actually ran.
        p.H.Messenger.Register<object, PendingOperationsChanged>(watcher, (_, m) =>
        {
            if (p.H.Monitor.GetPendingOperations(m.ClientId).Count == 0) return;
            genes.Receive(new CurrentPelsaraClientChanged(null!, p.H.Reader.CurrentClient!));
            listed.Enqueue(genes.PendingOperations.Count);
        });

        p.H.Monitor.TrackOperation(elsewhere.Id, key);
        p.H.Monitor.RefreshOperation(elsewhere.Id, key);
        await p.H.Completed(elsewhere.Id);
        Assert.NotEmpty(listed);
        Assert.All(listed, count => Assert.Equal(0, count));
        GC.KeepAlive(watcher);
    }

    [Fact]
    public async Task A_source_whose_breeding_fails_shows_the_authored_config_not_an_earlier_result()
    {
        using var p = new PageHarness();
        await p.H.Connect();
        var page = p.CreateViewModel<NewCatletViewModel>();
        // Projects must be loaded before an update, so the test waits until some are available.
        page.HandleCommand("get_projects", null);
        await PageHarness.Until(() => page.AvailableProjects is { Count: > 0 });
        page.HandleCommand("update_catlet", "name: web\nparent: acme/ubuntu/1.0\n");
        await PageHarness.Until(() => page.Config?.Cpu != null); // bred with the resolved parent

        // Same parent and project: the cached parent is bred again and fails on the repeated variable.
        page.HandleCommand("update_catlet", "name: web\nparent: acme/ubuntu/1.0\nvariables:\n- name: a\n- name: a\n");
        await PageHarness.Until(() => page.Config?.Variables?.Length == 2);
        Assert.Null(page.Config!.Cpu);
    }

    /// <summary>
    /// Setting Catlet triggers the fetch and the first error. update_catlet reports a second error,
    /// and neither case navigates.
    /// </summary>
    [Theory]
    [InlineData(false, "try again later")] // no connection: the configuration cannot be fetched
    [InlineData(true, "")]                 // the catlet is gone from the connection
    public async Task An_edit_page_that_cannot_fetch_the_catlet_config_reports_it_on_open_and_on_update(bool connected, string error)
    {
        using var p = new PageHarness();
        if (connected) await p.H.Connect();
        var page = p.CreateViewModel<EditCatletViewModel>();
        page.Catlet = new Catlet { Id = "gone", Name = "web" };
        await PageHarness.Until(() => p.OfType<ApplicationError>().Any());
        page.HandleCommand("update_catlet", null);
        await PageHarness.Until(() => p.OfType<ApplicationError>().Count() == 2);
        Assert.All(p.OfType<ApplicationError>(), e => Assert.Contains(error, e.Exception.Message));
        Assert.Empty(p.OfType<GotoPathMessage>());
    }
}
