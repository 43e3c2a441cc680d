/*
 * Shows one architecture variant of a specification version as a read-only child page. The parent
 * page sets VariantRef before this page is shown, and GetViewData flattens that reference into a
 * record with JSON names for the view. When the current client changes, the page leaves by
 * navigating back to the catlets list.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public class SpecificationVariantViewModel(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader)
    : PelsaraClientViewModelBase(messenger, log, environment, configurationReader),
        IRecipient<CurrentPelsaraClientChanged>
{
    public SpecVariantRef VariantRef { get; set; }

    public override string PageName => "variant";

    public override string HeaderTitle => VariantRef?.Variant.Architecture ?? "Variant";

    public override object GetViewData()
    {
        // Every field falls back to an empty string or empty array, so the view gets non-null
        // values even if VariantRef was never set.
        return new ViewData(
            VariantRef?.SpecificationName ?? "",
            VariantRef?.VersionId ?? "",
            VariantRef?.Variant.Architecture ?? "",
            VariantRef?.Variant.PinnedGenes ?? []);
    }


    private record ViewData(
        [property: JsonPropertyName("specification_name")]
        string SpecificationName,
        [property: JsonPropertyName("version_id")]
        string VersionId,
        [property: JsonPropertyName("architecture")]
        string Architecture,
        [property: JsonPropertyName("pinned_genes")]
        SpecPinnedGene[] PinnedGenes);

    /// <summary>
    /// The message content is ignored; any client switch sends the same path of just "catlets".
    /// </summary>
    public void Receive(CurrentPelsaraClientChanged message)
    {
        Messenger.Send(new GotoPathMessage(["catlets"]));
    }
}
