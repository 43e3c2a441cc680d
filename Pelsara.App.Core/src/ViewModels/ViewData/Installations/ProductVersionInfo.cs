/*
 * One version of a product with its stable version and optional files.
 */
namespace Pelsara.App.ViewModels.ViewData.Installations;

public class ProductVersionInfo
{
    public string? Version { get; set; }
    public string? StableVersion {get; set; }
    public ProductFileInfo[]? Files { get; set; }
}
