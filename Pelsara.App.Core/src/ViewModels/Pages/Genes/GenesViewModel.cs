/*
 * Backs the genes page: it mirrors the reader service's local gene list into LocalGenes, turns
 * page commands into navigation or confirmation dialogs, and starts delete and cleanup operations
 * once a confirmation message arrives with Confirmed set. Each started operation id is stored in
 * _startedOperations with its gene id, or "ALL" for a cleanup. That map filters the pending
 * operations and loses entries as OperationCompleted messages arrive; completed operations that
 * did not succeed and were not cancelled move to _failedOperations. GetViewData packs all of this
 * into one serialisable snapshot.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.ComputeClient.Models;
using Microsoft.Extensions.Logging;
using LanguageExt;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;
using Task = System.Threading.Tasks.Task;

namespace Pelsara.App.ViewModels.Pages.Genes;

public class GenesViewModel : PelsaraResourceViewModelBase<ObservableGene>,
    IRecipient<GenesChanged>,
    IRecipient<OperationCompleted>,
    IRecipient<CleanupUnusedGenesConfirmedMessage>,
    IRecipient<DeleteGeneConfirmedMessage>
{
    /// <summary>
    /// Snapshot handed to the view; the JsonPropertyName attributes fix the snake_case keys, so
    /// renaming a C# property here does not change the key the view reads.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("current_client")]
        ClientWithConfiguration CurrentClient,
        [property: JsonPropertyName("no_auth")]
        bool? NoAuthorization,
        [property: JsonPropertyName("clients")]
        ClientWithConfiguration[] Clients,
        [property: JsonPropertyName("local_genes")]
        ObservableGene[] LocalGenes,
        [property: JsonPropertyName("is_loading_genes")]
        bool LoadingGenes,
        [property: JsonPropertyName("pending_operations")]
        GeneOperation[] PendingOperations,
        [property: JsonPropertyName("failed_operations")]
        GeneOperation[] FailedOperations,
        [property: JsonPropertyName("navigation_target")]
        string NavigationTarget);

    /// <summary>
    /// Pairs an operation with the gene it acts on; GeneId is "ALL" when the operation is a cleanup
    /// of unused genes.
    /// </summary>
    private record GeneOperation(
        [property: JsonPropertyName("gene_id")]
        string GeneId,
        [property: JsonPropertyName("operation")]
        ComputeOperation Operation);

    private readonly IGeneReaderService _geneReaderService;
    private readonly IGeneOperationService _geneOperationService;
    private readonly IViewModelFactory _vmFactory;

    /// <summary>
    /// Operations that finished without success and were not cancelled; they stay here until a
    /// "refresh" command clears them.
    /// </summary>
    private readonly ConcurrentBag<GeneOperation> _failedOperations;
    /// <summary>
    /// Maps operation id to gene id (or "ALL") for each operation this page started that has not
    /// yet been reported as completed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _startedOperations;

    public GenesViewModel(IMessenger messenger, IPelsaraConfigurationReaderService configurationReaderService,
        IGeneReaderService geneReaderService, IGeneOperationService geneOperationService,
        IOperationMonitorService operationMonitorService,
        ISettings settings, ILogger log, IEnvironment environment,
        IViewModelFactory vmFactory) : base(messenger, log, environment, configurationReaderService,
        operationMonitorService, settings)
    {
        _geneReaderService = geneReaderService;
        _geneOperationService = geneOperationService;
        _vmFactory = vmFactory;

        LocalGenes = [];
        _failedOperations = [];
        _startedOperations = [];
    }


    public ObservableCollection<ObservableGene> LocalGenes { get; }

    protected override async Task LoadResourcesAsync()
    {
        try
        {
            // The collection is replaced on the UI thread so bound views see the change there; the
            // cached list is shown first, then a refresh is requested from the reader service.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LocalGenes.ReplaceWith(_geneReaderService.LocalGenes);
            });

            await _geneReaderService.RefreshLocalGenes(CancellationToken);
        }
        catch (Exception e)
        {
            // Failures are only logged at debug level, so the page keeps whatever list it already
            // shows.
            Logger.LogDebug(e, "Load genes failed");
        }
    }

    public override object GetViewData()
    {
        return new ViewData(
            CurrentClient,
            _geneReaderService.ClientAuthFailed,
            Clients.ToArray(),
            LocalGenes.ToArray(),
            IsLoadingResources,
            PendingToGeneOperation(),
            _failedOperations.ToArray(),
            NavigationTarget
        );
    }

    /// <summary>
    /// Builds one entry per started operation. An id not yet in PendingOperations gets a
    /// placeholder ComputeOperation of type Other carrying "Queued" and the current time; e.g. a
    /// delete of gene g1 started as operation 7 shows as (g1, Queued) until operation 7 appears in
    /// PendingOperations, after which its real data is used.
    /// </summary>
    private GeneOperation[] PendingToGeneOperation()
    {
        var pendingOperations = PendingOperations;
        
        var result = new List<GeneOperation>();

        foreach (var startedOperation in _startedOperations)
        {
            var op = pendingOperations.FirstOrDefault(o => o.Id == startedOperation.Key);
            if(op == null)
                result.Add(new GeneOperation(startedOperation.Value, 
                    new ComputeOperation(startedOperation.Key, 
                        CatletOperationType.Other, 
                        "Queued", "", [], [], "", "", 
                        DateTimeOffset.Now)));
            else
                result.Add(new GeneOperation(startedOperation.Value, op));
        }

        return result.ToArray();
    }

    protected override IPageViewModel CreateChildView(string page, object? state)
    {
        return page switch
        {
            "gene" => CreateGeneDetailVM(),
            _ => base.CreateChildView(page, state)
        };

        // The navigation state is expected to be the gene id string; any other state type leaves
        // GeneId null.
        IPageViewModel CreateGeneDetailVM()
        {
            var vm = _vmFactory.CreateViewModel<GeneDetailViewModel>();
            vm.GeneId = state as string;
            return vm;
        }
    }
    
    public override void HandleCommand(string command, string data)
    {
        switch (command)
        {
            // An empty id makes "open_gene" a no-op instead of falling through to the base
            // handler.
            case "open_gene" when !string.IsNullOrEmpty(data):
                NavigateToChildView("gene", data);
                return;
            case "open_gene":
                return;
            case "delete_gene":
                RequestDeleteGeneConfirmation(data);
                break;
            // Forgets all tracked and failed operations before the base refresh, so earlier
            // operations stop passing the pending filter and no longer show as failed.
            case "refresh":
                _failedOperations.Clear();
                _startedOperations.Clear();
                base.HandleCommand(command, data);
                break;
            case "cleanup_unused":
                // Only shows the dialog; the cleanup starts when a
                // CleanupUnusedGenesConfirmedMessage with Confirmed set is received.
                ShowConfirmationDialog(
                    "Clean up unused genes",
                    "Genes that are not used by any catlet will be removed from the local genepool. " +
                    "This frees up disk space. If a gene is needed again later it will be downloaded again automatically.",
                    new CleanupUnusedGenesConfirmedMessage(),
                    "Delete", "Cancel", null, null);
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private void RequestDeleteGeneConfirmation(string geneId)
    {
        if (string.IsNullOrEmpty(geneId)) return;
        
        // Falls back to the raw id in the dialog text when the gene is not in LocalGenes.
        var geneName = LocalGenes.FirstOrDefault(g => g.Id == geneId)?.Geneset ?? geneId;
        
        ShowConfirmationDialog(
            "Delete gene",
            $"Delete the gene \"{geneName}\" from the local genepool? If it is needed again later it will be downloaded again automatically.",
            new DeleteGeneConfirmedMessage { GeneId = geneId },
            "Delete", "Cancel", null, null);
    }

    private async Task DeleteGene(string geneId)
    {
        if (string.IsNullOrEmpty(geneId)) return;
        
        try
        {
            var operation = await _geneOperationService.DeleteGene(geneId);
            Logger.LogInformation("Gene deletion operation started: {OperationId}", operation.Id);
            // Recorded only after the service returns the id; until then FilterPendingOperations
            // drops this operation and its completion message is ignored.
            _startedOperations[operation.Id] = geneId;
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    private async Task CleanupUnusedGenes()
    {
        try
        {
            var operation = await _geneOperationService.CleanupUnusedGenes();
            Logger.LogInformation("Gene cleanup operation started: {OperationId}", operation.Id);
            // A cleanup is not tied to one gene, so "ALL" is stored in place of a gene id.
            _startedOperations[operation.Id] = "ALL";
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception e)
        {
            OnError(e);
        }
    }

    /// <summary>
    /// Keeps only operations whose ids this page recorded, so operations it did not start are not
    /// shown as pending here.
    /// </summary>
    protected override ComputeOperation[] FilterPendingOperations(ComputeOperation[] operations)
    {
        return operations
            .Where(x => _startedOperations.ContainsKey(x.Id))
            .ToArray();
    }

    public override string PageName => "genes";

    public void Receive(GenesChanged message)
    {
        // While loading, only the flag changes; the list is replaced once a message reports that
        // loading has finished.
        IsLoadingResources = message.Loading;

        if (!message.Loading)
        {
            LocalGenes.ReplaceWith(_geneReaderService.LocalGenes);
        }
    }

    public void Receive(OperationCompleted message)
    {
        // Ignores completions of operations this page did not start or has already handled, e.g.
        // after a refresh cleared the map.
        if (!_startedOperations.TryRemove(message.Operation.Id, out var geneId))
            return;

        // A cancelled operation is dropped without a trace; only real failures stay listed.
        if (!message.Success && !message.Operation.IsCancelled)
            _failedOperations.Add(new GeneOperation(geneId, message.Operation));

        Messenger.Send(new PageStateChanged());
    }

    public void Receive(CleanupUnusedGenesConfirmedMessage message)
    {
        if (!message.Confirmed) return;
        // Not awaited: the job runs in the background and its errors go to OnError. The message
        // sent next makes the view refresh at once; CleanupUnusedGenes sends its own state-change
        // message once the operation id has been recorded.
        CleanupUnusedGenes();
        Messenger.Send(new PageStateChanged());
    }

    public void Receive(DeleteGeneConfirmedMessage message)
    {
        // DeleteGene also returns early on an empty id, so a confirmation without a gene id only
        // triggers the state-change message.
        if (!message.Confirmed) return;
        DeleteGene(message.GeneId);
        Messenger.Send(new PageStateChanged());
    }
}
