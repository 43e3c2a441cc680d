/*
 * Gives page view models access to the compute API for the current credentials. It builds a client
 * factory from those credentials and the environment's compute endpoint, then uses it to find the
 * id of the project named "default". The found id is cached per instance, so later calls skip the
 * project listing.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Services;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Pelsara.IdentityModel;

namespace Pelsara.App.ViewModels.Pages;

public abstract class PelsaraClientViewModelBase : PageViewModel
{
    protected readonly IEnvironment Environment;
    protected readonly IPelsaraConfigurationReaderService ConfigurationReader;
    private string? _defaultProjectId;

    protected PelsaraClientViewModelBase(IMessenger messenger, ILogger logger, IEnvironment environment, IPelsaraConfigurationReaderService configurationReader)
        : base(messenger, logger)
    {
        Environment = environment;
        ConfigurationReader = configurationReader;
    }

    protected ComputeClientsFactory? GetClientsFactory()
    {
        var credentials = ConfigurationReader.GetCurrentCredentials();
        // Without current credentials there is no factory, so callers must handle null.
        if (credentials == null)
            return null;

        var options = new PelsaraComputeClientOptions(credentials,
            PelsaraComputeClientOptions.ServiceVersion.V2024_09_c);
        // Tracing, request logging and content logging are all enabled, and the
        // api-supported-versions header is added to the logged headers.
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(Environment);

        var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);
        return new ComputeClientsFactory(options, endpoint);
    }

    protected async Task<string?> GetDefaultProjectIdAsync()
    {
        // Only a found id is cached; a miss or a failure returns null, and the next call lists the
        // projects again.
        if (_defaultProjectId != null)
            return _defaultProjectId;

        try
        {
            var computeClientsFactory = GetClientsFactory();
            if (computeClientsFactory == null)
                return null;

            var projectsClient = computeClientsFactory.CreateProjectsClient(null);
            await foreach (var project in projectsClient.ListAsync())
            {
                // The name match is exact and case-sensitive, and the first matching project wins.
                if (project.Name == "default")
                {
                    _defaultProjectId = project.Id;
                    return _defaultProjectId;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to lookup default project ID");
        }

        return null;
    }
}
