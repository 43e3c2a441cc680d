/*
 * Wraps a local IProductInfoService. While the background task runs, it answers product queries
 * through request/reply messages over the inter-process connection pool. Each method uses the
 * wrapped service instead when the task is not running, when the reply is null, or when sending
 * throws, and it logs the exception at debug level. Install states received from the other process
 * are written into the wrapped service through SetStates, so later local reads see them; product
 * info and the updating flag are passed back without caching.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Framework;
using Pelsara.App.IPC;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services.BackgroundSync;

public class PipeProductInfoDecorator : PelsaraAppPipeClientBase, IProductInfoService
{
    private IProductInfoService _decorated;
    private readonly ILogger _log;
    /// <summary>
    /// This flag is read on each call, so routing follows the background task's current state.
    /// </summary>
    private ApplicationStateService _appState;

    public PipeProductInfoDecorator(IProductInfoService decorated, 
        ILogger log,
        ApplicationStateService appState,
        IInterProcessConnectionPool connectionPool) : base(connectionPool)
    {
        _decorated = decorated;
        _log = log;
        _appState = appState;
    }

    
    public async ValueTask<ProductInfo> GetProductInfo(string product, string component, string? version = null,
        CancellationToken cancellationToken = default)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.GetProductInfo(product, component, version, cancellationToken);

        try
        {
            // Product, component and the optional version are sent as given; a null version
            // travels as null in the request.
            var response = await SendAndWaitReplyAsync<ProductInfoRequest, ProductInfoResponse?>(
                "product_info_request", "product_info_response", new ProductInfoRequest
                {
                    Product = product, Component = component, Version = version
                }, cancellationToken);
            if (response == null)
                return await _decorated.GetProductInfo(product, component, version, cancellationToken);
            
            // Unlike the state queries, product info from a reply is not written back to the
            // wrapped service.
            return response.Product;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error querying product info via pipe");
            return await _decorated.GetProductInfo(product, component, version, cancellationToken);
        }
    }

    
    public async ValueTask<ProductState[]?> GetCachedInstallState(CancellationToken cancellationToken)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.GetCachedInstallState(cancellationToken);

        try
        {
            var response = await SendAndWaitReplyAsync<EmptyRequest, ProductStatesResponse?>(
                "product_state_request", "product_state_response", new EmptyRequest(), cancellationToken);
            // With no reply, the local cached state is returned, and that value may itself be
            // null.
            if (response == null)
                return await _decorated.GetCachedInstallState(cancellationToken);
            
            // Storing the remote states keeps the wrapped service's cache in step with the other
            // process.
            _decorated.SetStates(response.ProductStates);
            return response.ProductStates;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error querying product state via pipe");
            return await _decorated.GetCachedInstallState(cancellationToken);
        }
    }

    /// <summary>
    /// localState is forwarded unchanged, so the remote refresh and the local fallback receive the
    /// same flag.
    /// </summary>
    public async ValueTask<ProductState[]?> UpdateInstallState(bool localState, CancellationToken cancellationToken)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.UpdateInstallState(localState, cancellationToken);
    
        try
        {
            var response = await SendAndWaitReplyAsync<UpdateProductStateRequest, ProductStatesResponse?>(
                "update_product_state_request", "product_state_response", new UpdateProductStateRequest
                {
                    LocalState = localState
                }, cancellationToken);
            if (response == null)
                return await _decorated.UpdateInstallState(localState, cancellationToken);
            
            _decorated.SetStates(response.ProductStates);
            return response.ProductStates;
        }
        catch (Exception ex)
        {
            // A cancelled token also lands here and is passed on to the local call.
            _log.LogDebug(ex, "Error querying product state via pipe");
            return await _decorated.UpdateInstallState(localState, cancellationToken);
        }
    }

    public async ValueTask<bool> IsUpdatingProducts(CancellationToken cancellationToken)
    {
        if (!_appState.BackgroundTaskRunning)
            return await _decorated.IsUpdatingProducts(cancellationToken);

        try
        {
            var response = await SendAndWaitReplyAsync<EmptyRequest, BooleanResponse?>(
                "updating_products_request", "boolean_response", new EmptyRequest(),
                cancellationToken);
            if (response == null)
                return await _decorated.IsUpdatingProducts(cancellationToken);

            return response.Value;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error querying product info via pipe");
            return await _decorated.IsUpdatingProducts(cancellationToken);
        }
    }
    
    /// <summary>
    /// This writes only to the wrapped service's state and never goes over the pipe.
    /// </summary>
    public void SetStates(ProductState[] responseProductStates)
    {
        _decorated.SetStates(responseProductStates);
    }
    
}
