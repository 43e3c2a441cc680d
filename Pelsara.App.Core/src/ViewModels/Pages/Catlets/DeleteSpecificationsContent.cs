/*
 * Supplies the specification wording for a bulk delete dialog: a heading, a singular noun, and an
 * intro that switches between singular and plural text using the count of ItemIds.
 */
namespace Pelsara.App.ViewModels.Pages.Catlets;

public sealed class DeleteSpecificationsContent : BulkDeleteContent
{
    public override string ItemsHeading => "Specifications";

    protected override string NounSingular => "specification";

    public override string Intro
    {
        get
        {
            if (!IsMultiple)
                return "Are you sure you want to delete this specification? A specification that is currently deployed as a catlet cannot be deleted until its catlet is removed.";

            return $"Are you sure you want to delete these {ItemIds.Length} specifications? A specification that is currently deployed as a catlet cannot be deleted until its catlet is removed.";
        }
    }
}
