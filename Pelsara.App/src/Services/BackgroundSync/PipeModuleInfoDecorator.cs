/*
 * Wraps a local IModulesInfoService. While the background task runs, it answers module queries
 * through request/reply messages over the inter-process connection pool instead of computing them
 * locally. Each query falls back to the wrapped service when the task is not running, when the
 * reply is null, or when sending throws. Module states that do arrive are pushed into the wrapped
 * service with SetStates, so its cache matches the other process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Framework;
using Pelsara.App.IPC;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

public class PipeModuleInfoDecorator : PelsaraAppPipeClientBase, IModulesInfoService
{
    private IModulesInfoService _decorated;
    private ILogger _log;
    /// <summary>
    /// The running flag is read on every call, so starting or stopping the background task changes
    /// routing without rebuilding the decorator.
    /// </summary>
    private ApplicationStateService _stateService;

    public PipeModuleInfoDecorator(IModulesInfoService decorated, 
        ILogger log,
        ApplicationStateService stateService,
        IInterProcessConnectionPool connectionPool) : base(connectionPool)
    {
        _decorated = decorated;
        _log = log;
        _stateService = stateService;
    }
    
    public async ValueTask<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken)
    {
        if (!_stateService.BackgroundTaskRunning)
            return await _decorated.GetCachedModulesState(cancellationToken);

        try
        {
            // The request and reply names must match what the other process handles; the reply
            // name "product_state_response" is shared with the product-state queries.
            var response = await SendAndWaitReplyAsync<EmptyRequest, ProductStatesResponse>(
                "modules_state_request", "product_state_response", new EmptyRequest(), cancellationToken);
            if (response == null)
                return await _decorated.GetCachedModulesState(cancellationToken);
            
            // Caching the reply locally means a later fallback to the wrapped service returns
            // these states instead of stale ones.
            _decorated.SetStates(response.ProductStates);
            return response.ProductStates;
        }
        catch (Exception ex)
        {
            // Any exception, including a cancelled token, is logged at debug level only, and the
            // local service is then asked with the same token.
            _log.LogDebug(ex, "Error querying module state via pipe");
            return await _decorated.GetCachedModulesState(cancellationToken);
        }
    }

    public async ValueTask<ProductState[]> UpdatePsModulesState(bool localState, CancellationToken cancellationToken)
    {
        if (!_stateService.BackgroundTaskRunning)
            return await _decorated.UpdatePsModulesState(localState, cancellationToken);

        try
        {
            var response = await SendAndWaitReplyAsync<UpdateProductStateRequest, ProductStatesResponse>(
                "update_modules_state_request", "product_state_response", new UpdateProductStateRequest
                {
                    LocalState = localState
                }, cancellationToken);
            if (response == null)
                return await _decorated.UpdatePsModulesState(localState, cancellationToken);
            
            _decorated.SetStates(response.ProductStates);
            return response.ProductStates;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error querying module state via pipe");
            return await _decorated.UpdatePsModulesState(localState, cancellationToken);
        }
    }

    public async ValueTask<bool> IsUpdatingModules(CancellationToken cancellationToken)
    {
        if (!_stateService.BackgroundTaskRunning)
            return await _decorated.IsUpdatingModules(cancellationToken);

        try
        {
            var response = await SendAndWaitReplyAsync<EmptyRequest, BooleanResponse>(
                "updating_modules_request", "boolean_response", new EmptyRequest(),
                cancellationToken);
            if (response == null)
                return await _decorated.IsUpdatingModules(cancellationToken);
            
            // The updating flag is not cached; the answer comes straight from the reply.
            return response.Value;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error querying module info via pipe");
            return await _decorated.IsUpdatingModules(cancellationToken);
        }
    }

    public void SetStates(ProductState[] productStates)
    {
        _decorated.SetStates(productStates);
    }
}
