// Replaces the Microsoft.Identity.Client.Desktop package (a stand-in written for this repo).
namespace Microsoft.Identity.Client.Desktop;

public static class DesktopExtensions
{
    /// <summary>Current Microsoft.Identity.Client builds carry the embedded browser already: nothing to add.</summary>
    public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder) => builder;
}
