/*
 * Reports install and release state for the pelsara zero and packer components. GetProductInfo
 * downloads a component's release index JSON, picks a version from it and adds the locally
 * installed version read from the component's executable. UpdateInstallState rebuilds a cached
 * ProductState array in one of two ways. Local mode reads local executables only and reuses
 * previously known available versions, while online mode queries both release indexes. A one-slot
 * semaphore serializes updates. GetCachedInstallState fills the cache lazily with a local-only
 * update, and SetStates lets callers replace the cache while no update runs.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Pelsara.App.ViewModels.ViewData.Installations;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

#pragma warning disable CA1416
/// <summary>
/// Caches the pelsara-zero and pelsara-packer install state and queries the release index for available
/// versions.
/// </summary>
public class ProductInfoService : IProductInfoService
{
    private readonly ISystemInfoService _systemInfoService;
    private readonly ILogger _logger;
    /// <summary>
    /// Null means no update has stored a result yet; an empty array means one ran and found
    /// nothing, which GetCachedInstallState treats as loaded.
    /// </summary>
    private ProductState[]? _products;
    /// <summary>
    /// Initial count 1, so only one UpdateInstallState body runs at a time and later callers wait
    /// for the release.
    /// </summary>
    private readonly SemaphoreSlim _updateProductsLock;
    /// <summary>
    /// Set by each UpdateInstallState caller before it waits for the semaphore and cleared when a
    /// caller leaves; GetCachedInstallState and SetStates read it to avoid starting or overwriting
    /// work in progress.
    /// </summary>
    private bool _isUpdatingProducts;
    /// <summary>
    /// Set by every caller before waiting and cleared by the caller holding the semaphore, so a
    /// queued caller can tell whether a newer request arrived.
    /// </summary>
    private bool _updateRequested;

    public ProductInfoService(ISystemInfoService systemInfoService, ILogger logger)
    {
        _systemInfoService = systemInfoService;
        _logger = logger;
        _updateProductsLock = new SemaphoreSlim(1);
    }

    public async ValueTask<ProductInfo?> GetProductInfo(
        string product,
        string component,
        string? version = null,
        CancellationToken cancellationToken = default)
    {
        // The connectivity check comes first so an offline caller gets
        // NoInternetConnectionException, the type UpdateInstallState catches to keep its cache.
        if (!_systemInfoService.HasInternetConnection())
            throw new NoInternetConnectionException("No internet connection available.");

        _logger.LogInformation("Getting product info for {Product} {Component} {Version}",
            product, component, version);

        // The index path is built from product and component, so each component has its own index.
        var url = $"https://releases.product-vendor.example/{product}/{component}/index.json";

        using var httpClient = new HttpClient();

        var result = await httpClient.GetFromJsonAsync<ProductInfo?>(url, cancellationToken);
        // A JSON null body yields null, which UpdateInstallState treats as no entry for this
        // component.
        if (result is null)
            return result;

        // A missing Versions map is treated as empty, so every lookup below finds nothing instead
        // of throwing.
        var versions = result.Versions ??
                       new Dictionary<string, ProductVersionInfo>();

        if (string.IsNullOrWhiteSpace(version))
        {
            // With no requested version, the stable version wins if its key is in the map, else
            // the latest; if neither key is present, SelectedVersion keeps whatever the JSON
            // supplied. The selected value is the entry's Version field, not the key.
            if (!string.IsNullOrWhiteSpace(result.StableVersion) &&
                versions.Any(x => x.Key == result.StableVersion))
                result.SelectedVersion =
                    versions.FirstOrDefault(x => x.Key == result.StableVersion)
                        .Value?.Version;
            else if (!string.IsNullOrWhiteSpace(result.LatestVersion) &&
                     versions.Any(x => x.Key == result.LatestVersion))
                result.SelectedVersion =
                    versions.FirstOrDefault(x => x.Key == result.LatestVersion)
                        .Value?.Version;
        }
        else
        {
            // An explicit version missing from the map yields the default KeyValuePair, whose null
            // Value makes SelectedVersion null.
            result.SelectedVersion = versions.FirstOrDefault(x => x.Key == version)
                .Value?.Version;
        }

        _logger.LogDebug("Selected version: {version}", result.SelectedVersion);


        // The installed version is read locally even when no release version was selected.
        result.InstalledVersion = GetInstalledVersion(product, component);
        return result;
    }

    private string? GetInstalledVersion(string product, string component)
    {
        // Example: product "pelsara" with component "packer" gives "pelsara-packer.exe".
        var exeName = product + "-" + component + ".exe";

        _logger.LogDebug("Checking installed version for {Product} {Component}",
            product, component);

        var exePath = FilePathHelper.GetFullPathFromWindows(exeName);

        if (exePath == null)
            _logger.LogDebug("Executable {exeName} not found in PATH", exeName);

        // Fallback when the helper returns null: packer is looked for under the user's local
        // application data folder, other components under Program Files, e.g.
        // ProgramFiles\pelsara\zero\bin\pelsara-zero.exe.
        if (exePath == null)
            exePath = Path.Combine(
                Environment.GetFolderPath(component == "packer"
                    ? Environment.SpecialFolder.LocalApplicationData
                    : Environment.SpecialFolder.ProgramFiles),
                product, component, "bin", exeName);


        // Covers both a missing fallback path and a helper result that does not exist on disk.
        if (!File.Exists(exePath))
        {
            _logger.LogDebug("Executable {ExecutablePath} not found", exePath);
            return null;
        }

        _logger.LogDebug("Executable found at {ExecutablePath}", exePath);

        var appVersion = FileVersionInfo.GetVersionInfo(new FileInfo(exePath).FullName);
        _logger.LogDebug("File version: {FileVersion}", appVersion.FileVersion);
        // Attempt to parse the version into a System.Version object
        if (!Version.TryParse(appVersion.FileVersion, out var parsedVersion))
            return null;

        // Extract relevant details
        var normalizedVersion = new Version(parsedVersion.Major, parsedVersion.Minor,
            parsedVersion.Build).ToString();

        _logger.LogDebug("Installed version: {version}", normalizedVersion);
        return normalizedVersion;
    }

    public async ValueTask<ProductState[]> GetCachedInstallState(
        CancellationToken cancellationToken)
    {
        // A stored result, even an empty one, is returned without any I/O.
        if (_products is not null) return _products ?? [];

        // While an update is running this returns an empty array at once, since the cache is still
        // null here, rather than waiting for the update.
        if (_isUpdatingProducts) return _products ?? [];

        // First access runs a local-only update, which reads installed versions but leaves
        // AvailableVersion null because nothing earlier is cached.
        if (_products == null)
            await UpdateInstallState(true, cancellationToken);

        return _products ?? [];
    }

    public async ValueTask<ProductState[]?> UpdateInstallState(
        bool localState, CancellationToken cancellationToken)
    {
        // Both flags are set before the wait. The busy flag makes GetCachedInstallState and
        // SetStates back off while this caller is queued. The request flag tells whichever caller
        // next acquires the semaphore that work was asked for after the current holder started.
        _isUpdatingProducts = true;
        _updateRequested = true;
        await _updateProductsLock.WaitAsync(cancellationToken);
        try
        {
            // A queued local-only caller returns the result of an update that started after its
            // request instead of repeating the work; an online check always runs.
            if (!_updateRequested && localState) return _products ?? [];
            _updateRequested = false;

            var products = new List<ProductState>();

            // Local mode rebuilds the list from executables only and carries over each component's
            // AvailableVersion from the previous cache by name; a component whose executable is
            // not found is left out.
            if (localState)
            {
                //only get local state
                var version = GetInstalledVersion("pelsara", "zero");
                if (version != null)
                    products.Add(new ProductState
                    {
                        Name = "pelsara-zero", InstalledVersion = version,
                        AvailableVersion = _products?.FirstOrDefault(x => x.Name == "pelsara-zero")?.AvailableVersion
                    });

                version = GetInstalledVersion("pelsara", "packer");
                if (version != null)
                    products.Add(new ProductState
                    {
                        Name = "pelsara-packer", InstalledVersion = version,
                        AvailableVersion = _products?.FirstOrDefault(x => x.Name == "pelsara-packer")?.AvailableVersion
                    });
            }
            else
            {
                // Online mode fetches zero, then packer, in sequence; each entry combines the
                // locally read installed version with the version selected from the release index,
                // and a component whose index comes back null is left out.
                try
                {
                    //Get state from products
                    if (products.All(x => x.Name != "pelsara-zero"))
                    {
                        var productInfo = await GetProductInfo("pelsara", "zero", cancellationToken: cancellationToken);

                        if (productInfo != null)
                            products.Add(new ProductState
                            {
                                Name = "pelsara-zero",
                                InstalledVersion = productInfo.InstalledVersion,
                                AvailableVersion = productInfo.SelectedVersion
                            });
                    }

                    if (products.All(x => x.Name != "pelsara-packer"))
                    {
                        var productInfo = await GetProductInfo("pelsara", "packer", cancellationToken: cancellationToken);
                        if (productInfo != null)
                            products.Add(new ProductState
                            {
                                Name = "pelsara-packer",
                                InstalledVersion = productInfo.InstalledVersion,
                                AvailableVersion = productInfo.SelectedVersion
                            });
                    }
                }
                catch (NoInternetConnectionException)
                {
                    // If the packer fetch is the one that finds no connection, the zero entry
                    // already fetched is discarded too.
                    _logger.LogDebug("System is offline - skipping online check"
                    );
                    // The known states stay cached instead of being replaced by an empty list.
                    return _products ?? [];
                }
            }


            // The whole cache is replaced, so components missing from this run drop out of it;
            // exceptions other than the offline one pass to the caller and leave the cache
            // unchanged.
            _products = products.ToArray();
            return _products;
        }
        finally
        {
            // Runs on every exit after the semaphore was acquired, including the early returns and
            // exceptions, so the slot is released for the next caller.
            _isUpdatingProducts = false;
            _updateProductsLock.Release();
        }
    }

    public ValueTask<bool> IsUpdatingProducts(CancellationToken cancellationToken)
    {
        // Reads the flag without touching the semaphore, so it answers immediately even while an
        // update runs.
        return new ValueTask<bool>(_isUpdatingProducts);
    }

    public void SetStates(ProductState[] states)
    {
        // States passed in during an update are dropped, so the update's result is what stays
        // cached.
        if (!_isUpdatingProducts)
            _products = states;
    }
}
