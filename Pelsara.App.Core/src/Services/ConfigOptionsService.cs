/*
 * Gathers the available environment and datastore options through a clients factory supplied by
 * the caller. It asks the version service first and returns null when the service is not
 * compatible with 1.2. It also returns null after logging any failure during listing, so null
 * covers both an unsupported service and a failed call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public class ConfigOptionsService : IConfigOptionsService
{
    private readonly IComputeApiVersionService _apiVersionService;
    private readonly ILogger<ConfigOptionsService> _logger;

    public ConfigOptionsService(
        IComputeApiVersionService apiVersionService,
        ILogger<ConfigOptionsService> logger)
    {
        _apiVersionService = apiVersionService;
        _logger = logger;
    }

    public async Task<ConfigOptions?> GetConfigOptionsAsync(
        ComputeClientsFactory clientsFactory,
        CancellationToken cancellationToken = default)
    {
        // The /config endpoint with environment + datastore options requires 1.2.
        var version = await _apiVersionService.GetVersionAsync(cancellationToken);
        if (!version.IsCompatible(1, 2))
            return null;

        try
        {
            var configClient = clientsFactory.CreateConfigClient();

            // Environments are listed in full before datastores. An error in either listing
            // discards both lists.
            var environments = new List<EnvironmentOptionInfo>();
            await foreach (var env in configClient.ListEnvironmentsAsync(cancellationToken))
            {
                // Only Name and Site are copied from each environment; a datastore contributes
                // only its name.
                environments.Add(new EnvironmentOptionInfo { Name = env.Name, Site = env.Site });
            }

            var datastores = new List<string>();
            await foreach (var ds in configClient.ListDatastoresAsync(cancellationToken))
            {
                datastores.Add(ds.Name);
            }

            return new ConfigOptions(environments, datastores);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get config options");
            return null;
        }
    }
}
