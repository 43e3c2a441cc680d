using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pelsara.App.ViewModels.Pages.Identities;

/// <summary>
/// Confirmation-dialog content shown after creating (or rotating) a client:
/// the client id and key are displayed for the user to copy or save and
/// acknowledge with "Done".
/// </summary>
public partial class ShowClientSecretContent : ObservableObject
{
    public required string ClientId { get; init; }

    public required string ClientName { get; init; }

    public required string Key { get; init; }

    public required string IdentityEndpoint { get; init; }

    public required string ComputeEndpoint { get; init; }

    public required bool IsCreated { get; init; }

    /// <summary>
    /// IsCreated picks the wording: true after creation, false after a key rotation that
    /// invalidated the old key.
    /// </summary>
    public string Intro => IsCreated
        ? $"Copy the private key for \"{ClientName}\" now. It is shown only once and is not stored — you will not be able to retrieve it again."
        : $"A new key was generated for \"{ClientName}\". The previous key no longer works. Copy the new key now — it is shown only once and is not stored.";

    [RelayCommand]
    private void CopyText(string text)
    {
        // A null argument copies an empty string instead of throwing.
        try { Clipboard.SetText(text ?? ""); }
        catch { /* clipboard access can fail transiently — ignore */ }
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // The default file name is the client id with a .key extension, so saved keys are
            // named by client.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{ClientId}.key",
                Filter = "Key file (*.key)|*.key|All files (*.*)|*.*",
                Title = "Save private key"
            };
            // ShowDialog returns a nullable bool; only an explicit true writes the file, and an
            // existing file is overwritten with the key text.
            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName, Key);
        }
        catch (System.Exception ex)
        {
            // The key is shown only once, so a failed save is reported rather than passing for a
            // saved key.
            MessageBox.Show(ex.Message, "Save private key", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
