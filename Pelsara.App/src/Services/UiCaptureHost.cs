/*
 * Runs a timer-driven loop that, once enabled by the environment variable, picks up JSON command
 * files from the watched directory, deletes each, executes its steps and writes a matching result
 * file beside it. PollAsync blocks overlapping ticks with an interlocked flag, and
 * HandleCommandFile runs navigation, script and capture in that fixed order, pausing to settle
 * after the first two. UI work is marshalled onto the window's dispatcher because the visual-tree
 * searches, view-model call, WebView2 calls and bitmap rendering all touch WPF objects. Dispose
 * cancels the shared token so pending delays end early.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelsara.App.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace Pelsara.App.Services;

/// <summary>
/// Agent-driven UI capture/automation host (Windows only). When the
/// PELSARA_APP_UICAPTURE_DIR environment variable is set, polls that directory
/// for command files written by an external driver and navigates, evaluates
/// WebView2 scripts, and renders PNG snapshots (WebView2 content composited
/// over the WPF chrome). Drives iterative visual development runs without a
/// human operator. Not installed in normal user sessions (env var unset).
/// </summary>
public sealed class UiCaptureHost : IDisposable
{
    private readonly Window _window;
    private readonly string _dir;
    /// <summary>
    /// Shared by every delay in command handling; cancelling it turns those waits into exceptions.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Timer? _timer;
    /// <summary>
    /// Set to 1 while a poll is running and reset to 0 when it finishes, so a slow batch never runs
    /// alongside the next timer tick.
    /// </summary>
    private int _busy;
    
    private UiCaptureHost(Window window, string dir)
    {
        _window = window;
        _dir = dir;
    }
    public static UiCaptureHost? TryStart(Window window)
    {
        var dir = Environment.GetEnvironmentVariable("PELSARA_APP_UICAPTURE_DIR");
        // An unset, empty or whitespace-only variable leaves the host disabled and returns null.
        if (string.IsNullOrWhiteSpace(dir))
            return null;
        try
        {
            Directory.CreateDirectory(dir);
            var host = new UiCaptureHost(window, dir);
            host.Start();
            Log.Logger.Information("UiCaptureHost active, watching {Dir}", dir);
            return host;
        }
        catch (Exception ex)
        {
            // Any failure creating the directory or starting the timer is logged and yields null
            // instead of propagating.
            Log.Logger.Error(ex, "Failed to start UiCaptureHost");
            return null;
        }
    }

    private void Start()
    {
        // The timer fires at once and then every 750 ms on a thread-pool thread; the returned task
        // is discarded, so PollAsync must handle its own errors.
        _timer = new Timer(_ => _ = PollAsync(), null, 0, 750);
    }

    public void Dispose()
    {
        // Cancelling before disposing the timer interrupts any in-flight settle delay instead of
        // letting it run to completion.
        _cts.Cancel();
        _timer?.Dispose();
        _timer = null;
        _cts.Dispose();
    }

    private async Task PollAsync()
    {
        // The busy flag stays 1 across the whole awaited batch, not just until the first await,
        // because it is cleared only in the finally block.
        if (_cts.IsCancellationRequested)
            return;
        // prevent overlapping processing
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;
        try
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(_dir, "*.cmd.json");
            }
            catch
            {
                // An unreadable directory skips this tick; the next tick tries again.
                return;
            }

            // Files are handled one after another, and a failure in one is logged without stopping
            // the rest.
            foreach (var file in files)
            {
                try
                {
                    await HandleCommandFile(file);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "UiCaptureHost: command {File} failed", file);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private async Task HandleCommandFile(string path)
    {
        CaptureCommand? cmd;
        try
        {
            // Give the driver a moment to finish writing the file; parsing
            // failures are tolerated below.
            await Task.Delay(150, _cts.Token);
            var json = await File.ReadAllTextAsync(path);
            cmd = JsonSerializer.Deserialize<CaptureCommand>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (Exception ex)
        {
            // Read or parse failures, including cancellation of the delay, end here, so no result
            // file is written for that command.
            Log.Logger.Warning(ex, "UiCaptureHost: could not read command {Path}", path);
            return;
        }
        finally
        {
            try
            {
                // Deleting in finally removes even unreadable files, so a malformed command is not
                // retried on every tick.
                File.Delete(path);
            }
            catch
            {
                /* ignore */
            }
        }

        var result = new CaptureResult();
        try
        {
            // A JSON literal null deserializes to null and is reported as a failed result.
            if (cmd is null)
                throw new InvalidOperationException("empty command");

            if (!string.IsNullOrWhiteSpace(cmd.Navigate))
            {
                // Navigation is a synchronous UI action, so awaiting the dispatcher operation
                // waits for it to finish.
                await _window.Dispatcher.InvokeAsync(() => Navigate(cmd.Navigate!));
                await Task.Delay(cmd.SettleMs ?? 2500, _cts.Token);
            }

            if (!string.IsNullOrWhiteSpace(cmd.Script))
            {
                // The async lambda makes the dispatcher return a task of a task; Unwrap waits for
                // the script itself, not merely its start, and ExecuteScriptAsync yields the
                // script result encoded as JSON.
                result.ScriptResult = await _window.Dispatcher.InvokeAsync(
                    async () => await RunScriptAsync(cmd.Script!)).Task.Unwrap();
                await Task.Delay(cmd.SettleMs ?? 2500, _cts.Token);
            }

            if (!string.IsNullOrWhiteSpace(cmd.Capture))
            {
                await _window.Dispatcher.InvokeAsync(
                    async () => await CaptureCompositeAsync(cmd.Capture!)).Task.Unwrap();
                // The requested path is echoed as given, which may be relative to the process's
                // current directory.
                result.CapturedPath = cmd.Capture;
            }
            // A command with every field blank still reports success, since each step is optional.
            result.Ok = true;
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Error = ex.Message;
            Log.Logger.Error(ex, "UiCaptureHost: command failed");
        }

        try
        {
            // For "a.cmd.json" this yields "a.cmd.result.json", which does not end in ".cmd.json"
            // and so is never picked up as a command.
            var resultPath = Path.ChangeExtension(path, null) + ".result.json"; // removes .json keeps .cmd
            await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(result));
        }
        catch (Exception ex)
        {
            Log.Logger.Warning(ex, "UiCaptureHost: could not write result");
        }
    }

    private async Task<string> RunScriptAsync(string script)
    {
        var webView = GetActiveWebView();
        
        var core = webView?.CoreWebView2;
        if (core is null)
            throw new InvalidOperationException("no active WebView2");
        return await core.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Returns the WebView2 showing the active view: the first found that is
    /// visible with non-zero size, otherwise the first WebView2 present
    /// (Settings views host their own instance).
    /// </summary>
    private WebView2? GetActiveWebView()
    {
        WebView2? fallback = null;
        foreach (var wv in FindDescendants<WebView2>(_window))
        {
            fallback ??= wv;
            if (wv.IsVisible && wv.ActualWidth > 0 && wv.ActualHeight > 0)
                return wv;
        }

        return fallback;
    }

    /// <summary>
    /// Tags are passed straight to the shell view model; an unknown tag is handled there.
    /// </summary>
    private void Navigate(string tag)
    {
        var shell = FindDataContext<ShellViewModel>(_window)
                    ?? throw new InvalidOperationException("ShellViewModel not found in visual tree");
        shell.SelectCurrentView(tag);
    }

    private async Task CaptureCompositeAsync(string outputPath)
    {
        var dpi = VisualTreeHelper.GetDpi(_window);
        // Only the horizontal scale is read and used for both axes. At 150% scaling a 1000×700 DIP
        // window becomes 1500×1050 pixels.
        var scale = dpi.DpiScaleX;

        var pixelWidth = (int)Math.Ceiling(_window.ActualWidth * scale);
        var pixelHeight = (int)Math.Ceiling(_window.ActualHeight * scale);
        if (pixelWidth <= 0 || pixelHeight <= 0)
            throw new InvalidOperationException("window has no size");

        // Chrome (titlebar, nav, WPF-rendered cards)
        var chrome = new RenderTargetBitmap(pixelWidth, pixelHeight,
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        // The bitmap's DPI of 96 times scale makes WPF render DIP coordinates at full physical
        // resolution.
        chrome.Render(_window);

        // WebView content (WebView2 is hardware-composited; WPF render misses it)
        BitmapSource? webImage = null;
        var webRect = Rect.Empty;

        var webView = GetActiveWebView();
        
        if (webView?.CoreWebView2 is not null &&
            webView.ActualWidth > 0 && webView.ActualHeight > 0)
        {
            using var ms = new MemoryStream();
            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);

            // The stream must be rewound before decoding, and OnLoad makes the decoder read all
            // pixels now, so the frame stays usable after the stream is disposed.
            ms.Position = 0;
            var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            webImage = decoder.Frames[0];

            // Offset, width and height are in window DIPs, matching the coordinate space used for
            // drawing below.
            var offset = webView.TransformToAncestor(_window).Transform(new Point(0, 0));
            webRect = new Rect(offset.X, offset.Y,
                webView.ActualWidth, webView.ActualHeight);
        }

        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            // Both images are drawn in DIPs, and the web preview is stretched to fill the
            // WebView2's layout rectangle whatever its pixel size.
            dc.DrawImage(chrome, new Rect(0, 0, _window.ActualWidth, _window.ActualHeight));
            if (webImage is not null)
                dc.DrawImage(webImage, webRect);
        }

        var result = new RenderTargetBitmap(pixelWidth, pixelHeight,
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        // Rendering the composed visual at the same size and DPI turns the DIP drawing back into
        // pixels.
        result.Render(drawing);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(result));

        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        await using var stream = File.Create(outputPath);
        // File.Create overwrites any existing file at the output path.
        encoder.Save(stream);
    }

    private static IEnumerable<T> FindDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        // Walks depth-first in pre-order and yields lazily, so GetActiveWebView can stop at the
        // first visible match.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                yield return match;
            foreach (var found in FindDescendants<T>(child))
                yield return found;
        }
    }

    /// <summary>
    /// Returns the first match in the same depth-first order, excluding the root itself.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                return match;
            var deeper = FindDescendant<T>(child);
            if (deeper is not null)
                return deeper;
        }
        return null;
    }

    /// <summary>
    /// Finds the first <typeparamref name="T"/> DataContext in the tree.
    /// </summary>
    private static T? FindDataContext<T>(DependencyObject root) where T : class
    {
        // Unlike the descendant searches, the root itself is checked first; the search stops at
        // the first element whose DataContext is a T.
        if (root is FrameworkElement { DataContext: T direct })
            return direct;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindDataContext<T>(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
                return found;
        }
        return null;
    }
    
    /// <summary>
    /// Property names match case-insensitively when parsed; a null SettleMs means 2500 ms after
    /// navigation and after the script.
    /// </summary>
    private sealed class CaptureCommand
    {
        public string? Navigate { get; set; }
        public string? Script { get; set; }
        public string? Capture { get; set; }
        public int? SettleMs { get; set; }
    }
    
    /// <summary>
    /// Serialized with default options, so the result file uses these PascalCase property names.
    /// </summary>
    private sealed class CaptureResult
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? CapturedPath { get; set; }
        public string? ScriptResult { get; set; }
    }
}
