/*
 * Supplies the virtual-disk wording for a bulk delete confirmation by overriding the heading,
 * singular noun and intro text of the base class.
 */
namespace Pelsara.App.ViewModels.Pages.Volumes;

/// <summary>
/// Content shown when deleting one or more virtual disks.
/// </summary>
public sealed class DeleteVirtualDisksContent :
    BulkDeleteContent
{
    public override string ItemsHeading => "Virtual disks";

    protected override string NounSingular => "virtual disk";

    /// <summary>
    /// When IsMultiple is true, the intro inserts ItemIds.Length as the count, so three ids read
    /// "these 3 virtual disks"; otherwise it uses the singular wording.
    /// </summary>
    public override string Intro => IsMultiple
        ? $"Are you sure you want to delete these {ItemIds.Length} virtual disks? Their data will be permanently removed. This cannot be undone."
        : "Are you sure you want to delete this virtual disk? Its data will be permanently removed. This cannot be undone.";
}
