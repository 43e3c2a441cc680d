using System;
using Pelsara.App.Services;
using Serilog;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Pelsara.App.Framework;

/// <summary>
/// Supplies one settings object per process. Creation is deferred until first use, because the
/// bootstrapper reads it before the container is verified.
/// </summary>
public static class AppSettingsProvider
{
    private static readonly Lazy<ISettings> LazyInstance = new(Create);

    /// <summary>
    /// Returns user-scope settings. Resolves packaged-aware location on first access.
    /// </summary>
    public static ISettings Instance => LazyInstance.Value;

    /// <summary>
    /// Creates file-backed settings at the location resolved by package identity.
    /// </summary>
    private static ISettings Create()
    {
        var (path, suffix) = ResolveLocation();
        var backend = new FileSettingsBackend(path, suffix);
        return new AppSettings(backend);
    }

    /// <summary>
    /// Resolves the (container path, application suffix) tuple consumed by FileSettingsBackend.
    /// Packaged: (Windows.Storage.ApplicationData.Current.LocalFolder.Path, PackageFamilyName).
    /// Unpacked: (%LocalAppData%\examplevendor\pelsara-app, "unpacked").
    /// </summary>
    private static (string Path, string Suffix) ResolveLocation()
    {
        try
        {
            // Throws when the process has no package identity. That exception is what selects the
            // unpacked path below.
            var pfn = Package.Current.Id.FamilyName;
            var root = ApplicationData.Current.LocalFolder.Path;
            return (root, pfn);
        }
        catch (Exception ex)
        {
            Log.Logger.Verbose(ex, "No package identity; using local-appdata settings path");
            // Unpacked builds share this fixed folder under LocalApplicationData, told apart by
            // the "unpacked" suffix.
            const string defaultPath = @"examplevendor\pelsara-app";
            return (System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), defaultPath) , "unpacked");
        }
    }
}
