/*
 * Displays one stored version of a catlet specification. On first activation it fetches the
 * version's content and variants once, and GetViewData exposes them with a loading flag. A variant
 * child page is opened by matching an architecture name. Restoring takes two steps:
 * RollbackVersion shows a comment dialog and keeps its content object, then the confirmation
 * handler reads the comment and starts RollbackVersionAsync. That method fetches the version again
 * and submits its content as a new update. A client change sends the user back to the catlets
 * list.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Pelsara.App.ViewModels.Pages.Catlets;

public class SpecificationVersionViewModel(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader,
    ICatletSpecificationReaderService catletSpecificationReaderService,
    ICatletSpecificationOperationService catletSpecificationOperationService,
    IViewModelFactory vmFactory)
    : PelsaraClientViewModelBase(messenger, log, environment, configurationReader),
        IRecipient<CurrentPelsaraClientChanged>,
        IRecipient<RollbackSpecificationVersionConfirmedMessage>
{
    private readonly ICatletSpecificationReaderService _catletSpecificationReaderService =
        catletSpecificationReaderService;

    private readonly ICatletSpecificationOperationService _catletSpecificationOperationService =
        catletSpecificationOperationService;

    private readonly IViewModelFactory _vmFactory = vmFactory;

    /// <summary>
    /// Holds the dialog's comment object between RollbackVersion and the confirmation handler, and
    /// is cleared on every confirmation message.
    /// </summary>
    private SpecificationCommentContent _rollbackContent;

    /// <summary>
    /// Null means no load has finished yet. After any load attempt, even a failed one, it is at
    /// least an empty string, so OnActivated does not fetch again.
    /// </summary>
    private string _content;
    private SpecVariantInfo[] _variants = [];
    private bool _loading;

    public SpecVersionRef VersionRef { get; set; }
    public string SpecificationName { get; set; } = "";

    public override string PageName => "version";

    public override string HeaderTitle => "Version";

    protected override void OnActivated()
    {
        base.OnActivated();
        // Together these checks stop a second fetch on reactivation: _content covers a finished
        // load and _loading covers one still in flight.
        if (_content == null && !_loading)
            _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (VersionRef == null) return;
        _loading = true;
        // Sending PageStateChanged before and after the fetch lets the view show the loading flag
        // and then the result.
        Messenger.Send(new PageStateChanged());
        try
        {
            var version = await _catletSpecificationReaderService
                .GetVersionAsync(VersionRef.SpecificationId, VersionRef.VersionId, CancellationToken);
            _content = version?.Configuration?.Content ?? "";
            _variants = version != null ? SpecMapping.MapVariants(version) : [];
        }
        catch (Exception ex)
        {
            // Load failures are only logged at debug level and leave the content empty; _variants
            // keeps its previous value, which starts as an empty array.
            Logger.LogDebug(ex, "Load version content failed for {VersionId}", VersionRef.VersionId);
            _content = "";
        }
        finally
        {
            _loading = false;
            Messenger.Send(new PageStateChanged());
        }
    }

    protected override IPageViewModel CreateChildView(string page, object state)
    {
        IPageViewModel CreateVariantVM()
        {
            var variantVM = _vmFactory.CreateViewModel<SpecificationVariantViewModel>();
            // If state is not a SpecVariantRef, VariantRef stays null and the variant page shows
            // its empty defaults.
            variantVM.VariantRef = state as SpecVariantRef;
            return variantVM;
        }

        return page switch
        {
            "variant" => CreateVariantVM(),
            _ => base.CreateChildView(page, state)
        };
    }

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "open_variant":
                OpenVariant(data);
                break;
            case "rollback_version":
                RollbackVersion();
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private void OpenVariant(string architecture)
    {
        if (VersionRef == null)
            return;

        // Matching is an exact string comparison and the first match wins. An unknown architecture
        // leaves the page where it is.
        var variant = _variants.FirstOrDefault(v => v.Architecture == architecture);
        if (variant == null)
            return;

        // The specification name comes from this page's own property, not from VersionRef.
        NavigateToChildView("variant", new SpecVariantRef(SpecificationName, VersionRef.VersionId, variant));
    }

    private void RollbackVersion()
    {
        if (VersionRef == null)
            return;

        // A new content object for each dialog keeps a comment typed into an earlier, cancelled
        // dialog from carrying over.
        _rollbackContent = new SpecificationCommentContent();
        ShowConfirmationDialog(
            "Restore version",
            _rollbackContent,
            new RollbackSpecificationVersionConfirmedMessage(),
            "Restore",
            "Cancel",
            "CommentInputTemplate",
            null);
    }

    public void Receive(RollbackSpecificationVersionConfirmedMessage message)
    {
        // The comment is read before the field is cleared, and the null check covers a
        // confirmation that arrives with no pending dialog.
        var comment = _rollbackContent?.Comment;
        _rollbackContent = null;

        // A blank or whitespace-only comment is sent as null.
        if (message.Confirmed)
            _ = RollbackVersionAsync(string.IsNullOrWhiteSpace(comment) ? null : comment);
    }

    private async Task RollbackVersionAsync(string comment)
    {
        if (VersionRef == null) return;

        try
        {
            // The content is fetched again rather than taken from _content, so a restore does not
            // depend on this page's own load having succeeded.
            var version = await _catletSpecificationReaderService
                .GetVersionAsync(VersionRef.SpecificationId, VersionRef.VersionId, CancellationToken);

            // If the version or its content is missing, nothing is sent and the page stays open.
            if (version?.Configuration?.Content != null)
            {
                // The old content is submitted as the specification's current configuration. The
                // content type falls back to application/yaml when the version has none.
                await _catletSpecificationOperationService.UpdateAsync(
                    VersionRef.SpecificationId,
                    version.Configuration.Content,
                    version.Configuration.ContentType ?? "application/yaml",
                    null,
                    comment,
                    CancellationToken);

                // Navigation back happens only after the update call returns without an exception.
                NavigateBack();
            }
        }
        catch (Exception ex)
        {
            // Unlike load failures, restore failures are passed to OnError.
            OnError(ex);
        }
    }

    /// <summary>
    /// IsLatest is reported as false when no VersionRef is set.
    /// </summary>
    public override object GetViewData() => new ViewData(SpecificationName, VersionRef?.VersionId ?? "",
        VersionRef?.IsLatest ?? false, _content, _variants, _loading);

    private record ViewData(
        [property: JsonPropertyName("specification_name")]
        string SpecificationName,
        [property: JsonPropertyName("version_id")]
        string VersionId,
        [property: JsonPropertyName("is_latest")]
        bool IsLatest,
        [property: JsonPropertyName("content")]
        string Content,
        [property: JsonPropertyName("variants")]
        SpecVariantInfo[] Variants,
        [property: JsonPropertyName("loading")]
        bool Loading);

    public void Receive(CurrentPelsaraClientChanged message)
    {
        Messenger.Send(new GotoPathMessage(["catlets"]));
    }
}
