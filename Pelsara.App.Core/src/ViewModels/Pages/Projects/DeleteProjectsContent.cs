/*
 * Supplies the wording of a bulk-delete confirmation for projects: a heading, a singular noun and
 * an intro that switches on IsMultiple, quoting the ItemIds count when several are chosen.
 */
namespace Pelsara.App.ViewModels.Pages.Projects;

public sealed class DeleteProjectsContent : BulkDeleteContent
{
    public override string ItemsHeading => "Projects";

    protected override string NounSingular => "project";

    public override string Intro => IsMultiple
        ? $"Are you sure you want to delete these {ItemIds.Length} projects? All catlets, virtual disks and " +
          "networks they contain will be removed. This cannot be undone."
        : "Are you sure you want to delete this project? All catlets, virtual disks and networks it contains " +
          "will be removed. This cannot be undone.";
}
