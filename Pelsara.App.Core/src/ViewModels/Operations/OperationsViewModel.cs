/*
 * Drives the operations indicator and panel by rebuilding the list of operation view models from
 * the monitor service. A rebuild happens on activation, on pending-changed, completed-changed and
 * client-changed messages, and after completed operations are cleared. Operations are scoped by a
 * key derived from the current credentials, and without credentials the list is emptied. View
 * models are created on the calling thread and then swapped into the collection through the
 * application dispatcher, which also sets the summary text and flags. While active, a ten-second
 * timer asks each operation to refresh its formatted time, and each child view model's IsActive is
 * set to match this one's.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Dbosoft.MVVM;
using Pelsara.App.Messages;
using Pelsara.App.Models;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Operations;

public partial class OperationsViewModel(
    IMessenger messenger,
    IOperationMonitorService operationMonitorService,
    IPelsaraConfigurationReaderService configurationReader,
    IViewModelFactory vmFactory,
    ILogger logger)
    : ViewModelBase(messenger), IRecipient<PendingOperationsChanged>, 
        IRecipient<CompletedOperationsChanged>,
        IRecipient<CurrentPelsaraClientChanged>
{
    private readonly IOperationMonitorService _operationMonitorService = operationMonitorService;
    private readonly IPelsaraConfigurationReaderService _configurationReader = configurationReader;
    private readonly IViewModelFactory _vmFactory = vmFactory;
    private readonly ILogger _logger = logger;
    /// <summary>
    /// Set only between StartUpdateTimer and StopUpdateTimer; null while inactive.
    /// </summary>
    private DispatcherTimer? _updateTimer;

    [ObservableProperty] private bool _isOperationsPanelOpen;

    [ObservableProperty] private string _statusText = "";

    [ObservableProperty] private bool _hasStatusText;

    [ObservableProperty] private bool _hasOperations;

    public ObservableCollection<OperationViewModel> Operations { get; } = new();
    
    /// <summary>
    /// Exposes the toggle command generated from ToggleOperationsPanel under a second name.
    /// </summary>
    public IRelayCommand TogglePanelCommand => ToggleOperationsPanelCommand;

    [RelayCommand]
    private void ToggleOperationsPanel()
    {
        IsOperationsPanelOpen = !IsOperationsPanelOpen;
    }

    [RelayCommand]
    private void CloseOperationsPanel()
    {
        IsOperationsPanelOpen = false;
    }

    [RelayCommand]
    private void ClearCompletedOperations()
    {
        var credentials = _configurationReader.GetCurrentCredentials();
        if (credentials == null)
            return;

        // Clears only the current connection's completed operations, then rebuilds immediately
        // rather than waiting for a message.
        _operationMonitorService.ClearCompletedOperations(ConnectionScope.Key(credentials));
        RefreshOperations();
    }

    protected override void OnActivated()
    {
        RefreshOperations();
        StartUpdateTimer();
        base.OnActivated();

        // Child view models follow this view model's activation state.
        foreach (var operation in Operations)
            operation.IsActive = true;
    }

    protected override void OnDeactivated()
    {
        StopUpdateTimer();
        base.OnDeactivated();

        foreach (var operation in Operations)
            operation.IsActive = false;
    }

    private void StartUpdateTimer()
    {
        // Guard keeps repeated activation from starting a second timer.
        if (_updateTimer != null)
            return;

        _updateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _updateTimer.Tick += (_, _) => UpdateFormattedTimes();
        _updateTimer.Start();
    }

    private void StopUpdateTimer()
    {
        _updateTimer?.Stop();
        // Dropping the reference lets the next activation create a new timer.
        _updateTimer = null;
    }

    private void UpdateFormattedTimes()
    {
        // Runs the update on the application dispatcher and does nothing when Application.Current
        // is null.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var operation in Operations)
            {
                operation.Operation?.UpdateFormattedTime();
            }
        });
    }

    public void Receive(PendingOperationsChanged message)
    {
        RefreshOperations();
    }

    public void Receive(CompletedOperationsChanged message)
    {
        RefreshOperations();
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        RefreshOperations();
    }

    private void RefreshOperations()
    {
        var credentials = _configurationReader.GetCurrentCredentials();
        if (credentials == null)
        {
            ClearOperations();
            return;
        }

        var connectionName = ConnectionScope.Key(credentials);
        var pendingOps = _operationMonitorService.GetPendingOperations(connectionName);
        var completedOps = _operationMonitorService.GetCompletedOperations(connectionName);

        _logger.LogTrace(
            "Operations indicator refresh for connection {connection}: active={active}, pending={pending}, completed={completed}",
            connectionName,
            IsActive,
            pendingOps.Count,
            completedOps.Count);

        // Pending operations come first and completed ones follow, each wrapped in a new
        // ObservableOperation on every refresh.
        var allOps = pendingOps
            .Select(operation => new ObservableOperation(operation))
            .ToList();
        
        allOps.AddRange(completedOps
            .Select(operation => new ObservableOperation(operation)));

        // Update status text
        var runningCount = pendingOps.Count;
        var hasRunning = runningCount > 0;
        var summary = "";
        if (hasRunning)
        {
            // One pending operation gives "1 operation running" and three give "3 operations
            // running". With none pending the summary stays empty, so HasStatusText becomes false
            // even if completed operations are listed.
            summary = runningCount == 1 
                ? "1 operation running" 
                : $"{runningCount} operations running";
        }

        // Prepare view models on current thread, then replace collection on UI thread
        var viewModels = new List<OperationViewModel>();
        foreach (var op in allOps)
        {
            var vm = _vmFactory.CreateViewModel<OperationViewModel>();
            vm.Operation = op;
            viewModels.Add(vm);
        }

        // Collection and flags change together on the dispatcher; when Application.Current is null
        // the prepared view models are discarded.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Operations.ReplaceWith(viewModels);
            StatusText = summary;
            // Read after the replacement, so it reflects the new count.
            HasOperations = Operations.Count > 0;
            HasStatusText = !string.IsNullOrWhiteSpace(summary);

            // Ensure all new view models have correct IsActive state
            foreach (var operation in Operations)
                operation.IsActive = IsActive;
        });
    }

    private void ClearOperations()
    {
        // Same dispatcher path as a refresh, used when no credentials are available.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Operations.Clear();
            HasOperations = false;
            HasStatusText = false;
            StatusText = "";
        });
    }
}
