using System;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels;

namespace Pelsara.App;

/// <summary>
/// Shows the main view model's content and hosts the title-bar notifications.
/// </summary>
public partial class MainWindow
{
    private readonly UiCaptureHost? _captureHost;
    private WindowState _lastState;

    public MainWindow(MainViewModel viewModel, TitleBarNotificationService notificationService)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.IsActive = true;
        notificationService.SetPresenter(NotificationPresenter);
        _captureHost = UiCaptureHost.TryStart(this);
    }

    /// <summary>
    /// Browser pages suspend while the window is minimized and resume when it is restored.
    /// </summary>
    private void MainWindow_OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
            WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.WillSuspend });
        else if (_lastState == WindowState.Minimized)
            WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.WillResume });
        _lastState = WindowState;
    }

    private void MainWindow_OnClosed(object? sender, EventArgs e)
    {
        _captureHost?.Dispose();
    }
}
