/*
 * Shows one gene, looked up by GeneId in the reader service's local gene list, and runs its
 * deletion as a tracked operation. The "delete_gene" command starts the delete and records the
 * returned operation id, and the page stays pending until an OperationCompleted message with that
 * same id arrives. GenesChanged messages send the user back to the list when the gene has
 * disappeared and none of this page's own deletes is being tracked. The _isPending and
 * _failedMessage fields feed GetViewData, and every change to them is followed by a
 * PageStateChanged message so the view redraws.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages.Genes;

/// <summary>
/// Drilldown page for a single gene. Delete runs a cancellable
/// operation and waits for its completion.
/// </summary>
public class GeneDetailViewModel : PelsaraDetailViewModelBase,
    IRecipient<OperationCompleted>, IRecipient<GenesChanged>
{
    private readonly IGeneReaderService _geneReaderService;
    private readonly IGeneOperationService _geneOperationService;

    private bool _isPending;
    private string? _failedMessage;
    private string? _deleteOperationId;

    public GeneDetailViewModel(
        IMessenger messenger, ILogger log,
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReader,
        IGeneReaderService geneReaderService,
        IGeneOperationService geneOperationService)
        : base(messenger, log, environment, configurationReader)
    {
        _geneReaderService = geneReaderService;
        _geneOperationService = geneOperationService;
    }

    /// <summary>
    /// Route parameter: the gene id.
    /// </summary>
    public string? GeneId { get; set; }

    public override string PageName => "gene";

    protected override string SectionPath => "genes";

    public override string HeaderTitle => ResolveGene()?.Name ?? "Gene";

    private ObservableGene? ResolveGene()
    {
        // Returns null when no id is set or no local gene matches it; HeaderTitle then falls back
        // to "Gene" and the view data carries a null gene.
        return GeneId is null
            ? null
            : _geneReaderService.LocalGenes.FirstOrDefault(g => g.Id == GeneId);
    }

    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            case "delete_gene":
                // Not awaited; DeleteGene handles exceptions from the service call itself and
                // reports through OnError.
                _ = DeleteGene();
                return;
        }

        base.HandleCommand(command, data);
    }

    private async Task DeleteGene()
    {
        if (GeneId is null)
            return;

        try
        {
            _isPending = true;
            _failedMessage = null;
            // Sent before the request so the view shows the pending state while the call is in
            // flight.
            Messenger.Send(new PageStateChanged());

            var response = await _geneOperationService.DeleteGene(GeneId);
            // The operation's completion is not awaited here; pending stays set until
            // Receive(OperationCompleted) sees this id.
            _deleteOperationId = response.Id;
        }
        catch (Exception ex)
        {
            // A failure to start the delete is reported through OnError rather than as the inline
            // failed message.
            _isPending = false;
            OnError(ex);
            Messenger.Send(new PageStateChanged());
        }
    }

    public void Receive(OperationCompleted message)
    {
        // Ignores completions of other operations, and every completion while no delete is
        // tracked.
        if (_deleteOperationId is null || message.Operation.Id != _deleteOperationId)
            return;

        // Clearing the id first means a later GenesChanged that finds the gene gone leaves the
        // page as usual.
        _deleteOperationId = null;
        _isPending = false;

        if (message.Success)
        {
            LeaveToList();
            return;
        }

        // A cancelled delete just redraws the page with no failure message.
        if (message.Operation.IsCancelled)
        {
            Messenger.Send(new PageStateChanged());
            return;
        }

        _failedMessage = message.Operation.Message;
        Messenger.Send(new PageStateChanged());
    }

    public void Receive(GenesChanged message)
    {
        // Skipped while leaving or while the list is still loading, so a list in mid-load is not
        // read as the gene being gone.
        if (Leaving || message.Loading)
            return;

        // gene was deleted (possibly by another client) and no local
        // delete of our own is pending — show the list again
        if (ResolveGene() == null && _deleteOperationId == null)
        {
            LeaveToList();
            return;
        }

        // The gene still exists, or our own delete is tracked, so only a redraw is needed.
        Messenger.Send(new PageStateChanged());
    }

    public override object GetViewData()
    {
        return new ViewData(
            Gene: ResolveGene(),
            IsPending: _isPending,
            FailedMessage: _failedMessage);
    }

    private record ViewData(
        [property: JsonPropertyName("gene")]
        ObservableGene? Gene,
        [property: JsonPropertyName("is_pending")]
        bool IsPending,
        [property: JsonPropertyName("failed_message")]
        string? FailedMessage);
}
