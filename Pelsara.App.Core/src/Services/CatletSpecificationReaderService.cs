/*
 * Reads catlet specifications and their versions from the compute API. ListSpecificationsAsync
 * first asks the version service whether the connected service supports specifications, and
 * records the answer in SpecsSupported. The other read methods skip that check and go straight to
 * building a clients factory from the current credentials. Every read catches every exception,
 * logs it at debug level and returns an empty list or null. A caller therefore cannot tell a
 * failure from an absent result except through ClientAuthFailed, which only the list call sets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.ComputeClient.Models;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using IEnvironment = Pelsara.IdentityModel.Clients.IEnvironment;

namespace Pelsara.App.Services;

public class CatletSpecificationReaderService : ICatletSpecificationReaderService
{
    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly IComputeApiVersionService _apiVersionService;
    private readonly ILogger<CatletSpecificationReaderService> _logger;
    private readonly IEnvironment _environment;

    public CatletSpecificationReaderService(
        IPelsaraConfigurationReaderService configurationReaderService,
        IComputeApiVersionService apiVersionService,
        ILogger<CatletSpecificationReaderService> logger,
        IEnvironment environment)
    {
        _configurationReaderService = configurationReaderService;
        _apiVersionService = apiVersionService;
        _logger = logger;
        _environment = environment;
    }

    /// <summary>
    /// Written only by ListSpecificationsAsync, so it stays false until that method has run at
    /// least once.
    /// </summary>
    public bool SpecsSupported { get; private set; }

    /// <summary>
    /// Reset to false only when a list attempt gets past the version and credentials checks. An
    /// early return leaves the value from the previous attempt in place.
    /// </summary>
    public bool ClientAuthFailed { get; private set; }

    public async Task<IReadOnlyList<CatletSpecification>> ListSpecificationsAsync(
        CancellationToken cancellationToken)
    {
        // probe the compute API version; specs require 1.2
        var version = await _apiVersionService.GetVersionAsync(cancellationToken);
        SpecsSupported = version.IsCompatible(1, 2);
        if (!SpecsSupported)
            return Array.Empty<CatletSpecification>();

        // With no current credentials this returns an empty list and leaves ClientAuthFailed
        // unchanged.
        var clientsFactory = GetClientsFactory();
        if (clientsFactory is null)
            return Array.Empty<CatletSpecification>();

        try
        {
            ClientAuthFailed = false;
            var client = clientsFactory.CreateCatletSpecificationsClient();

            var result = new List<CatletSpecification>();
            // All pages are gathered into memory. If an exception is thrown partway through the
            // listing, the items already gathered are dropped and an empty list is returned.
            await foreach (var spec in client.ListAsync(cancellationToken: cancellationToken))
            {
                result.Add(spec);
            }
            return result;
        }
        catch (AccessTokenException ex)
        {
            _logger.LogDebug(ex, "Invalid access token while listing catlet specifications");
            ClientAuthFailed = true;
            return Array.Empty<CatletSpecification>();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to list catlet specifications");
            return Array.Empty<CatletSpecification>();
        }
    }

    /// <summary>
    /// Unlike the list call, there is no version check here. Null stands for no credentials and for
    /// any failure alike, including a missing specification.
    /// </summary>
    public async Task<CatletSpecification?> GetSpecificationAsync(
        string specificationId,
        CancellationToken cancellationToken)
    {
        var clientsFactory = GetClientsFactory();
        if (clientsFactory is null)
            return null;

        try
        {
            var client = clientsFactory.CreateCatletSpecificationsClient();
            var response = await client.GetAsync(specificationId, cancellationToken);
            return response.Value;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get catlet specification {SpecificationId}", specificationId);
            return null;
        }
    }

    /// <summary>
    /// Has the same contract as the specification list: an empty list when there are no credentials
    /// or when any error occurs, including one raised partway through paging.
    /// </summary>
    public async Task<IReadOnlyList<CatletSpecificationVersionInfo>> ListVersionsAsync(
        string specificationId,
        CancellationToken cancellationToken)
    {
        var clientsFactory = GetClientsFactory();
        if (clientsFactory is null)
            return Array.Empty<CatletSpecificationVersionInfo>();

        try
        {
            var client = clientsFactory.CreateCatletSpecificationsClient();
            var result = new List<CatletSpecificationVersionInfo>();
            await foreach (var version in client.ListVersionsAsync(specificationId,
                               cancellationToken: cancellationToken))
            {
                result.Add(version);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to list versions for catlet specification {SpecificationId}",
                specificationId);
            return Array.Empty<CatletSpecificationVersionInfo>();
        }
    }

    /// <summary>
    /// Fetches one stored specification version. It is unrelated to the compute API version probe
    /// that ListSpecificationsAsync performs.
    /// </summary>
    public async Task<CatletSpecificationVersion?> GetVersionAsync(
        string specificationId,
        string versionId,
        CancellationToken cancellationToken)
    {
        var clientsFactory = GetClientsFactory();
        if (clientsFactory is null)
            return null;

        try
        {
            var client = clientsFactory.CreateCatletSpecificationsClient();
            var response = await client.GetVersionAsync(specificationId, versionId, cancellationToken);
            return response.Value;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Failed to get version {VersionId} of catlet specification {SpecificationId}",
                versionId, specificationId);
            return null;
        }
    }

    /// <summary>
    /// Returns null rather than throwing when there are no credentials, which is how the read
    /// methods return empty results while no connection is set up. A new factory is built on every
    /// call, using the same diagnostics settings as the operation service.
    /// </summary>
    private ComputeClientsFactory? GetClientsFactory()
    {
        var credentials =  _configurationReaderService.GetCurrentCredentials();
        if (credentials is null)
            return null;

        var options = new PelsaraComputeClientOptions(credentials, PelsaraComputeClientOptions.ServiceVersion.V2025_12_01_Preview);
        options.Diagnostics.IsDistributedTracingEnabled = true;
        options.Diagnostics.IsLoggingEnabled = true;
        options.Diagnostics.IsLoggingContentEnabled = true;
        options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

        var endpointLookup = new EndpointLookup(_environment);
        var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);

        return new ComputeClientsFactory(options, endpoint);
    }
}
