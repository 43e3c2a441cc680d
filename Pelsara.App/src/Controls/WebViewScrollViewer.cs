/*
 * A scroll viewer that passes a key press to its base handling only when the press does not come
 * from a WebView2 or WebView2CompositionControl.
 */
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace Pelsara.App.Controls;

public class WebViewScrollViewer : DynamicScrollViewer
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var source = e.OriginalSource;

        if (!(source is Microsoft.Web.WebView2.Wpf.WebView2 ||
            source is Microsoft.Web.WebView2.Wpf.WebView2CompositionControl))
        {
            // We also have to account for CompositionControls
            base.OnKeyDown(e);
        }
    }
}
