/*
 * Checks navigation between the app's page view models. A page command must send exactly one
 * GotoPathMessage, and Walk replays that message to confirm it reaches the expected child page
 * with the right state. Other tests cover unknown child segments, commands that must send nothing,
 * and the shell's handling of paths, section tabs and installation mode. They also cover the
 * shell's starting path and the startup page's ready flag. Every view model comes from a
 * PageHarness, whose recorded messages are what the assertions read.
 */
using Pelsara.App.Messages;
using Pelsara.App.ViewModels;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.Pages.Apps;
using Pelsara.App.ViewModels.Pages.Genes;
using Pelsara.App.ViewModels.Pages.Projects;

namespace Pelsara.Tests.ViewModels;

/// <summary>Pages open other pages with GotoPathMessage; the shell walks the path through GetChildView.</summary>
public class NavigationTests
{
    /// <summary>
    /// Maps a path's first segment to its section page. A first segment not listed here makes Walk
    /// throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, Type> Sections = new()
    {
        ["home"] = typeof(DashboardViewModel), ["genes"] = typeof(GenesViewModel),
        ["projects"] = typeof(ProjectsViewModel), ["apps"] = typeof(AppsViewModel),
        ["settings"] = typeof(SettingsViewModel),
    };

    /// <summary>ShellView's walk: the section page, then one child per segment, the state to the last.</summary>
    private static IPageViewModel? Walk(PageHarness p, GotoPathMessage message)
    {
        // For "genes/gene" this gives ["genes", "gene"]. GenesViewModel is created, then asked for
        // "gene" with the message's state because that is the last segment. Any middle segments
        // would get null state.
        var parts = message.Path.Split('/');
        IPageViewModel? page = (IPageViewModel)p.CreateViewModel(Sections[parts[0]]);
        // The loop stops as soon as a page returns null, so an unknown segment ends the walk with
        // null.
        for (var i = 1; i < parts.Length && page != null; i++)
            page = page.GetChildView(parts[i], i == parts.Length - 1 ? message.State : null);
        return page;
    }

    /// <summary>
    /// Each row gives the source page, the command, its data, the expected path and the target
    /// type. For example, GenesViewModel with open_gene and "gene-1" must send "genes/gene" and
    /// reach a GeneDetailViewModel whose GeneId is "gene-1".
    /// </summary>
    [Theory]
    [InlineData(typeof(DashboardViewModel), "install-hyperv", null, "apps/install-hyperv", typeof(InstallHyperVViewModel))]
    [InlineData(typeof(InstallPelsaraZeroViewModel), "install-hyperv", null, "apps/install-hyperv", typeof(InstallHyperVViewModel))]
    [InlineData(typeof(GenesViewModel), "open_gene", "gene-1", "genes/gene", typeof(GeneDetailViewModel))]
    [InlineData(typeof(ProjectsViewModel), "new_project", null, "projects/new-project", typeof(NewProjectViewModel))]
    [InlineData(typeof(SettingsViewModel), "open_new_connection", null, "settings/new-connection", typeof(NewConnectionViewModel))]
    [InlineData(typeof(AppsViewModel), "install-zero", null, "apps/install-pelsara-zero", typeof(InstallPelsaraZeroViewModel))]
    [InlineData(typeof(AppsViewModel), "install-packer", null, "apps/install-pelsara-packer", typeof(InstallPelsaraPackerViewModel))]
    public void A_page_command_reaches_the_child_page_the_path_names(Type source, string command, string? data,
        string path, Type target)
    {
        using var p = new PageHarness();
        var page = (IPageViewModel)p.CreateViewModel(source);
        page.HandleCommand(command, data);

        // Assert.Single fails if the command sent no GotoPathMessage or more than one.
        var message = Assert.Single(p.OfType<GotoPathMessage>());
        Assert.Equal(path, message.Path);
        var child = Walk(p, message);
        Assert.IsType(target, child);
        // The reached page's own Path must equal the path that was sent.
        Assert.Equal(path, child!.Path);
        switch (child)
        {
            // The Hyper-V page returns to the page that sent it there (a string state).
            case InstallHyperVViewModel hyperV:
                // Sent from InstallPelsaraZeroViewModel, NextPage is "install-pelsara-zero". Sent
                // from the dashboard, NextPage is null.
                Assert.Equal(source == typeof(InstallPelsaraZeroViewModel) ? "install-pelsara-zero" : null, hyperV.NextPage);
                break;
            case GeneDetailViewModel gene:
                Assert.Equal(data, gene.GeneId);
                break;
        }
    }

    [Theory]
    [InlineData("home/nothing")]
    [InlineData("genes/nothing")]
    [InlineData("projects/nothing")]
    public void An_unknown_child_page_ends_the_walk(string path)
    {
        using var p = new PageHarness();
        // The message is built from segments, and its Path joins them with '/', as the shell test
        // below shows for ["catlets", "specs"].
        Assert.Null(Walk(p, new GotoPathMessage(path.Split('/'))));
    }

    [Fact]
    public void Blank_open_gene_and_unknown_project_open_nothing()
    {
        using var p = new PageHarness();
        // An empty gene id and a project id that matches nothing must both leave the recorded
        // messages free of navigation.
        p.CreateViewModel<GenesViewModel>().HandleCommand("open_gene", "");
        p.CreateViewModel<ProjectsViewModel>().HandleCommand("select_project", "no-such-project");
        Assert.Empty(p.OfType<GotoPathMessage>());
    }

    [Fact]
    public void The_shell_follows_paths_with_section_tabs_and_ignores_them_while_installing()
    {
        using var p = new PageHarness();
        var shell = p.CreateViewModel<ShellViewModel>();
        // Specs support is switched on before the catlets/specs path is sent and its two tabs are
        // checked.
        shell.Receive(new CatletSpecsSupportChanged(true));
        shell.Receive(new GotoPathMessage(["catlets", "specs"], "x"));
        Assert.Equal("catlets/specs", shell.CurrentPath);
        Assert.Equal("x", shell.PathState);
        Assert.True(shell.ShowSectionTabs);
        // Two section tabs are shown, and the second one ("catlets/specs") is the selected tab.
        Assert.Equal([false, true], shell.CurrentSectionTabs.Select(t => t.IsSelected));

        shell.SelectSectionTabCommand.Execute("catlets/specs"); // the active tab: no navigation
        Assert.Empty(p.OfType<GotoPathMessage>());
        // Selecting a different tab does not set the path directly. The shell sends a
        // GotoPathMessage, which the harness records.
        shell.SelectSectionTabCommand.Execute("catlets");
        Assert.Equal("catlets", Assert.Single(p.OfType<GotoPathMessage>()).Path);

        shell.Receive(new GotoPathMessage(["catlets", "c1"]));
        // "catlets/c1" is not one of the tab paths, so the tabs are hidden.
        Assert.False(shell.ShowSectionTabs);

        // Installation mode collapses the pane to width 0, marks the shell busy, and makes it
        // ignore later paths, so CurrentPath stays "catlets/c1".
        shell.Receive(new InstallationModeMessage(true));
        Assert.Equal(0, shell.PaneWidth);
        Assert.True(shell.IsBusy);
        shell.Receive(new GotoPathMessage(["genes"]));
        Assert.Equal("catlets/c1", shell.CurrentPath);
    }

    [Theory]
    [InlineData(null, "home")]
    [InlineData("apps/install-hyperv", "apps/install-hyperv")]
    public async Task The_shell_starts_at_the_path_of_an_elevated_restart_or_home(string? restartPath, string expected)
    {
        using var p = new PageHarness();
        // The path is set before the shell is created, because the shell is constructed with this
        // harness's StartupAppState.
        p.Startup.Path = restartPath;
        var shell = p.CreateViewModel<ShellViewModel>();
        var ready = new TaskCompletionSource();
        shell.ReadyForTransition += (_, _) => ready.TrySetResult();
        // The start path is checked only after ReadyForTransition fires, with a 10-second limit. A
        // null restart path starts at "home".
        shell.PrepareForInTransition();
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(expected, shell.CurrentPath);
    }

    [Fact]
    public void The_startup_page_reports_the_browser_ready()
    {
        using var p = new PageHarness();
        var page = p.CreateViewModel<StartupPageViewModel>();
        // Any command other than startup_ready leaves BrowserReady false.
        page.HandleCommand("other", null);
        Assert.False(page.BrowserReady);
        page.HandleCommand("startup_ready", null);
        Assert.True(page.BrowserReady);
    }
}
