using System.IO;

namespace Pelsara.App.Controls;

/// <summary>
/// Content types of the files the web UI archive holds.
/// </summary>
public static class MimeTypes
{
    public static string FindForFile(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html",
        ".js" => "text/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        _ => "application/octet-stream"
    };
}
