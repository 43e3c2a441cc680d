#nullable enable
using System;
using System.IO;
using System.Xml.Linq;

namespace Pelsara.App.Services;

/// <summary>
/// Provides a robust utility for reading version information from AppInstaller XML streams.
/// </summary>
/// <remarks>This class is designed to safely parse AppInstaller XML data and extract the version attribute from
/// the document's root element. It is suitable for use in deployment, upgrade, or packaging scenarios where version
/// information needs to be programmatically determined. All methods perform strict validation and provide informative
/// exception handling for common parsing errors.</remarks>
internal static class AppInstallerReader
{
    /// <summary>
    /// Extracts the version attribute from an App Installer XML stream.
    /// </summary>
    /// <remarks>This method does not dispose the provided stream. The caller is responsible for managing
    /// the
    /// stream's lifetime.</remarks>
    /// <param name="appInstallerStream">A readable stream containing the App Installer XML data. The stream must be open and capable of reading.</param>
    /// <returns>The value of the version attribute from the root element of the App Installer XML. Returns null if the
    /// attribute is not present.</returns>
    public static string? GetVersionFromAppInstaller(Stream appInstallerStream)
    {
        // A null stream is reported as ArgumentException rather than ArgumentNullException, so
        // callers see one exception type for both null and unreadable input.
        if (appInstallerStream == null || !appInstallerStream.CanRead)
            throw new ArgumentException("Invalid or unreadable stream provided.", nameof(appInstallerStream));

        try
        {
            // Load reads the whole stream from its current position and leaves it open; malformed
            // XML surfaces here and is rethrown below.
            var xmlDoc = XDocument.Load(appInstallerStream);
            // Only the root element's Version attribute is read; a missing root or attribute
            // yields null rather than an exception.
            return xmlDoc.Root?.Attribute("Version")?.Value;
        }
        catch (Exception ex)
        {
            // Every parse failure, including XmlException and IO errors, is wrapped so callers
            // handle a single exception type with the cause kept as InnerException.
            throw new InvalidOperationException("Failed to read version from AppInstaller stream.", ex);
        }
    }
}
