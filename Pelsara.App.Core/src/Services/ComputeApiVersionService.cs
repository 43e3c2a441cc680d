/*
 * Returns the compute API version of the current connection and caches it by connection scope key.
 * A CurrentPelsaraClientChanged message clears the whole cache, so the next call probes again.
 * With no credentials the fallback version is returned and nothing is cached. A 404 from the probe
 * caches the fallback, while any other failure returns the fallback without caching it.
 * IsCompatibleAsync goes through GetVersionAsync, so it benefits from the same cache.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.ClientRuntime.Configuration;
using Pelsara.ComputeClient;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using Azure;
using Azure.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelsara.App.Services;

/// <summary>
/// Probes the connected service version via <c>GET /version</c>, caching the result.
/// A connection targeting a pre-version service (404) is treated as <see cref="Fallback" />.
/// </summary>
public class ComputeApiVersionService : IComputeApiVersionService, IRecipient<CurrentPelsaraClientChanged>
{
    /// <summary>Applies when the service predates the version endpoint.</summary>
    private static readonly ComputeApiVersion Fallback = new(1, 0);

    private readonly IPelsaraConfigurationReaderService _configurationReaderService;
    private readonly ILogger<ComputeApiVersionService> _logger;
    private readonly IEnvironment _environment;
    /// <summary>
    /// Holds one entry per connection scope key. Two callers that miss the cache at the same time
    /// both send a probe, and the last result written wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, ComputeApiVersion> _cache = new();

    public ComputeApiVersionService(
        IPelsaraConfigurationReaderService configurationReaderService,
        ILogger<ComputeApiVersionService> logger,
        IEnvironment environment,
        IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _environment = environment;
        messenger.Register<CurrentPelsaraClientChanged>(this);
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // Clears the entries for every connection, not only the one that changed.
        _cache.Clear();
    }

    public async Task<ComputeApiVersion> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        var credentials = _configurationReaderService.GetCurrentCredentials();
        if (credentials is null)
            return Fallback;

        // A cached result means no network call. Any cached value, including a 404 fallback, stays
        // until the next client-change message.
        if (_cache.TryGetValue(ConnectionScope.Key(credentials), out var cached))
            return cached;

        ComputeApiVersion version;
        try
        {
            // The probe client is pinned to service version V1_0, unlike the specification
            // clients, and logs the api-supported-versions header but not request content.
            var options = new PelsaraComputeClientOptions(credentials, PelsaraComputeClientOptions.ServiceVersion.V1_0);
            options.Diagnostics.IsLoggingEnabled = true;
            options.Diagnostics.LoggedHeaderNames.Add("api-supported-versions");

            var endpointLookup = new EndpointLookup(_environment);
            var endpoint = endpointLookup.GetEndpoint("compute", credentials.Configuration);

            var factory = new ComputeClientsFactory(options, endpoint);
            var client = factory.CreateVersionClient();
            var response = await client.GetAsync(cancellationToken);

            // Only the major and minor parts of LatestVersion are kept.
            var latest = response.Value.LatestVersion;
            version = new ComputeApiVersion(latest.Major, latest.Minor);
        }
        catch (RequestFailedException rfEx) when (rfEx.Status == 404)
        {
            // Service predates the version endpoint (1.0).
            version = Fallback;
        }
        catch (Exception ex)
        {
            // Connectivity or unexpected issue: assume 1.0 but don't cache, so a
            // later attempt can determine the real version once reachable.
            _logger.LogDebug(ex, "Failed to probe compute API version; assuming {Major}.{Minor}",
                Fallback.Major, Fallback.Minor);
            // This early return skips the cache write below, so the next call probes again.
            return Fallback;
        }

        // Both a successful probe and a 404 fallback are cached here.
        _cache[ConnectionScope.Key(credentials)] = version;
        return version;
    }

    public async Task<bool> IsCompatibleAsync(int major, int minor, CancellationToken cancellationToken = default)
    {
        var version = await GetVersionAsync(cancellationToken);
        return version.IsCompatible(major, minor);
    }
}
