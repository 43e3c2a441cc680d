/*
 * Holds an error's message, type, stack trace and log folder; the generated
 * OpenLogDirectoryCommand opens that folder.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;

namespace Pelsara.App.ViewModels;

public partial class ErrorDetailsContent
{
    public required string ErrorMessage { get; init; }
    public string? ExceptionType { get; init; }
    public string? StackTrace { get; init; }
    public required string LogDirectory { get; init; }

    [RelayCommand]
    private void OpenLogDirectory()
    {
        // A missing folder is ignored and nothing is started.
        if (Directory.Exists(LogDirectory))
        {
            Process.Start(new ProcessStartInfo { FileName = LogDirectory, UseShellExecute = true });
        }
    }
}
