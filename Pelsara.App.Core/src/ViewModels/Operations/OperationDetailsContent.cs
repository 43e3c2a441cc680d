/*
 * Wraps one compute operation for display. Setting Operation raises change notifications for every
 * derived property. Each of those properties reads Operation again on every access and falls back
 * to an empty string or an empty list when the operation or the part it needs is null. IsLoading
 * starts as true, and ErrorMessage is kept apart from the operation data.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.ComputeClient.Models;
using Operation = Pelsara.ComputeClient.Models.Operation;

namespace Pelsara.App.ViewModels.Operations;

public partial class OperationDetailsContent : ObservableObject
{
    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationId))]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(Status))]
    [NotifyPropertyChangedFor(nameof(LogEntries))]
    [NotifyPropertyChangedFor(nameof(Tasks))]
    [NotifyPropertyChangedFor(nameof(Resources))]
    [NotifyPropertyChangedFor(nameof(RequestedBy))]
    [NotifyPropertyChangedFor(nameof(CreatedText))]
    [NotifyPropertyChangedFor(nameof(StartedText))]
    [NotifyPropertyChangedFor(nameof(EndedText))]
    private Operation? _operation;

    public string OperationId => Operation?.Id ?? "";

    public string DisplayName
    {
        get
        {
            if (Operation == null)
                return "";

            // Try to get a display name from the operation's top-level task
            var parentTask = Operation.Tasks?.FirstOrDefault(t => t.ParentTaskId == Operation.Id);
            // Falls back in order: the parent task's DisplayName, then its Name with every
            // "Command" removed ("CreateCatletCommand" becomes "CreateCatlet"), then text such as
            // "Operation 42" when no task has ParentTaskId equal to the operation id.
            return parentTask?.DisplayName 
                ?? parentTask?.Name?.Replace("Command", "")
                ?? $"Operation {Operation.Id}";
        }
    }

    public string Status => Operation?.Status.ToString() ?? "";

    public string RequestedBy => Operation?.RequestedBy ?? "";

    /// <summary>
    /// Converts to local time and then formats with the culture's general short date and time
    /// pattern "g"; a null timestamp gives an empty string.
    /// </summary>
    public string CreatedText => Operation?.Created?.ToLocalTime().ToString("g") ?? "";

    public string StartedText => Operation?.StartedAt?.ToLocalTime().ToString("g") ?? "";

    public string EndedText => Operation?.EndedAt?.ToLocalTime().ToString("g") ?? "";

    /// <summary>
    /// Each access builds a new list from the operation's entries, so a binding gets a fresh list
    /// after each Operation change notification.
    /// </summary>
    public IReadOnlyList<OperationLogEntry> LogEntries =>
        Operation?.LogEntries?.ToList() ?? [];

    public IReadOnlyList<OperationTask> Tasks =>
        Operation?.Tasks?.ToList() ?? [];

    public IReadOnlyList<OperationResource> Resources =>
        Operation?.Resources?.ToList() ?? [];
}
