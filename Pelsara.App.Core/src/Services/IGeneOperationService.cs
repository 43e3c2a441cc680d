/*
 * Deletes one gene by id or cleans up unused genes; both return operations.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface IGeneOperationService
{
    Task<Operation> CleanupUnusedGenes();
    Task<Operation> DeleteGene(string geneId);
}
