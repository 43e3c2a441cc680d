/*
 * Startup content that shows a StartupPage bound to the view model's StartupPage when loaded. Its
 * button runs the embedded WebView2 installer and sends WebView2Installed when that finishes. If
 * the installer fails, the download page opens in the default browser instead.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Dependencies;
using Pelsara.App.Messages;
using Pelsara.App.ViewModels;
using Pelsara.App.Views.Pages;
using Serilog;
using Wpf.Ui.Controls;

namespace Pelsara.App.Views;

public partial class StartupView
{
    public StartupView()
    {
        InitializeComponent();
    }

    private void StartupView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StartupViewModel vm)
            return;

        // The page is created on each Loaded event, so loading the view again replaces the hosted
        // page.
        var startupPage = new StartupPage { DataContext = vm.StartupPage };
        PageContent.Content = startupPage;
    }

    private async void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await DependencyInstaller.StartWebView2Installer();
            // Sent only after the installer finishes without throwing.
            WeakReferenceMessenger.Default.Send(new ApplicationMessage
            {
                Type = ApplicationMessageType.WebView2Installed
            });
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to start embedded Webview2 Installer");
            try
            {
                // If the embedded installer fails, open the download page instead

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://developer.microsoft.com/en-us/microsoft-edge/webview2",
                    UseShellExecute = true
                };

                // UseShellExecute passes the address to the shell, which opens it with the default
                // handler.
                System.Diagnostics.Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Swallow if no handler/user cancel
            }

        }
    }
}
