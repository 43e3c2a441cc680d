/*
 * Deploys catlets from a CatletConfig. The variables a config asks for are read first, then
 * deployment takes their values as string pairs. Updating addresses an existing catlet by id and
 * takes no variable values. Deploy and update both return the compute Operation model.
 */
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Variables;
using OperationModel = Pelsara.ComputeClient.Models.Operation;

namespace Pelsara.App.Services;

public interface ICatletDeploymentService
{
    Task<VariableConfig[]> GetDeploymentVariables(CatletConfig config, CancellationToken cancellationToken);

    Task<OperationModel> DeployCatlet(CatletConfig config, IReadOnlyDictionary<string, string> variableValues,
        CancellationToken cancellationToken);

    Task<OperationModel> UpdateCatlet(string catletId, CatletConfig config, CancellationToken cancellationToken);
}
