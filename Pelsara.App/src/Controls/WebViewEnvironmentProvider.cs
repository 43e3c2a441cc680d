using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Pelsara.App.Controls;

/// <summary>
/// The one WebView2 environment all browser pages share, created on first use. An app resource
/// under the key "WebViewEnvironmentProvider".
/// </summary>
public class WebViewEnvironmentProvider
{
    private Task<CoreWebView2Environment>? _creating;

    public CoreWebView2Environment? WebViewEnvironment { get; private set; }

    public async Task EnsureReady()
    {
        // A failed creation is tried again on the next call.
        _creating ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "examplevendor", "pelsara-app", "WebView2"));
        try
        {
            WebViewEnvironment = await _creating;
        }
        catch
        {
            _creating = null;
            throw;
        }
    }
}
