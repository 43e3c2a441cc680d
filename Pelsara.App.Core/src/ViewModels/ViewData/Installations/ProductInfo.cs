/*
 * Version summary of one product, with a map from version key to that version's details.
 */
using System.Collections.Generic;

namespace Pelsara.App.ViewModels.ViewData.Installations;

public class ProductInfo
{
    public string? LatestVersion { get; set; }
    public string? StableVersion {get; set; }
    public string? InstalledVersion { get; set; }
    public string? SelectedVersion { get; set; }
    
    /// <summary>
    /// Declared non-null but starts null until assigned.
    /// </summary>
    public  IDictionary<string,ProductVersionInfo> Versions { get; set; } = default!;
}
