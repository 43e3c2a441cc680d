/*
 * Supplies the wording of a bulk-delete confirmation for identity clients: a heading, a singular
 * noun and an intro that switches on IsMultiple, quoting the ItemIds count when several are
 * chosen.
 */
namespace Pelsara.App.ViewModels.Pages.Identities;

public sealed class DeleteIdentityClientsContent : BulkDeleteContent
{
    public override string ItemsHeading => "Clients";

    protected override string NounSingular => "client";

    public override string Intro => IsMultiple
        ? $"Are you sure you want to delete these {ItemIds.Length} clients? Applications using their keys will " +
          "no longer be able to authenticate. This cannot be undone."
        : "Are you sure you want to delete this client? Applications using its key will no longer be able to " +
          "authenticate. This cannot be undone.";
}
