/*
 * Describes one downloadable product file: architecture, download URL, beta marker, SHA-256
 * checksum, product and component, each optional.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Pelsara.GenePool.Model;

namespace Pelsara.App.ViewModels.ViewData.Installations;

public class ProductFileInfo
{
    public string? Arch { get; set; }

    public string? Url { get; set; }

    public string? Beta { get; set; }

    public string? Sha256Checksum { get; set; }
    public string? Product { get; set; }
    
    public string? Component { get; set; }

}
