/*
 * Shows confirmation dialogs requested over the weak-reference messenger and answers each request
 * with its response message. It switches to the main window's dispatcher, opens a DialogHostWindow
 * laid over the main window, builds the content and shows a ContentDialog inside that host. It
 * then sends the response with Confirmed set to whether the primary button closed the dialog.
 * Errors still send Confirmed false. With no main window, nothing is shown and no response is
 * sent.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Controls.Dialogs;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Views;
using Wpf.Ui;
using ContentDialog = Wpf.Ui.Controls.ContentDialog;

namespace Pelsara.App.Services;

public class DialogService : IRecipient<ShowConfirmationDialogMessage>
{
    private readonly IContentDialogService _contentDialogService;
    private readonly Func<Window?> _getMainWindow;

    public DialogService(IContentDialogService contentDialogService, Func<Window?> getMainWindow)
    {
        _contentDialogService = contentDialogService;
        _getMainWindow = getMainWindow;
        // Registering here means the instance receives requests as soon as it is constructed, but
        // the weak messenger does not keep it alive.
        WeakReferenceMessenger.Default.Register<ShowConfirmationDialogMessage>(this);
    }


    public async void Receive(ShowConfirmationDialogMessage message)
    {
        var mainWindow = _getMainWindow();
        if(mainWindow == null) 
            return;

        // InvokeAsync with an async lambda returns an operation whose result is the inner Task.
        // Unwrap makes this await cover the whole dialog rather than just its start.
        await mainWindow.Dispatcher.InvokeAsync(async () =>
        {
            DialogHostWindow? dialogHost = null;

            try
            {
                dialogHost = new DialogHostWindow
                {
                    Owner = mainWindow
                };

                // Position the dialog host to match the main window exactly
                if (mainWindow.WindowState == WindowState.Maximized)
                {
                    // For maximized windows, use the current screen position
                    var screenPoint = mainWindow.PointToScreen(new Point(0, 0));
                    dialogHost.Left = screenPoint.X;
                    dialogHost.Top = screenPoint.Y;
                }
                else
                {
                    // For normal windows, use the current Left/Top
                    dialogHost.Left = mainWindow.Left;
                    dialogHost.Top = mainWindow.Top;
                }

                dialogHost.Width = mainWindow.ActualWidth;
                dialogHost.Height = mainWindow.ActualHeight;

                // Show the dialog host
                dialogHost.Show();

                // Create ContentDialog and attach it to the dialog host
                object content;
                // A key that resolves to a DataTemplate wraps Content in a ContentControl using
                // that template, and an unresolved key falls back to raw Content. Plain strings
                // get a wrapping TextBlock, and anything else is used as is.
                if (!string.IsNullOrEmpty(message.ContentTemplateKey))
                {
                    if (Application.Current.TryFindResource(message.ContentTemplateKey) is DataTemplate template)
                        content = new System.Windows.Controls.ContentControl
                        {
                            ContentTemplate = template,
                            Content = message.Content
                        };
                    else
                        content = message.Content;
                }
                else if (message.Content is string textContent)
                {
                    // Wrap string content in TextBlock with word wrapping
                    content = new System.Windows.Controls.TextBlock
                    {
                        Text = textContent,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 440 // Reasonable max width for dialog content
                    };
                }
                else
                {
                    content = message.Content;
                }

                var dialog = new ContentDialog(dialogHost.GetDialogHost())
                {
                    Title = message.Title,
                    Content = content,
                    PrimaryButtonText = message.PrimaryButtonText,
                    CloseButtonText = message.CloseButtonText
                };

                if (message.ValidationCallback != null)
                {
                    // Only a primary-button close is validated; if the callback returns false, the
                    // close is cancelled and the dialog stays open. Other results close without a
                    // check.
                    dialog.Closing += (s, e) =>
                    {
                        if (e.Result != Wpf.Ui.Controls.ContentDialogResult.Primary)
                            return;

                        var isValid = message.ValidationCallback(message.Content);
                        if (!isValid)
                            e.Cancel = true;
                    };
                }

                var result = await dialog.ShowAsync();
                message.ResponseMessage.Confirmed = result == Wpf.Ui.Controls.ContentDialogResult.Primary;
                MessengerExtensions.SendTyped(WeakReferenceMessenger.Default, message.ResponseMessage);
            }
            catch (Exception)
            {
                // Any failure above still sends the response, marked as not confirmed.
                message.ResponseMessage.Confirmed = false;
                MessengerExtensions.SendTyped(WeakReferenceMessenger.Default, message.ResponseMessage);
            }
            finally
            {
                // Always cleanup the dialog host
                try
                {
                    // Errors from closing are swallowed so they do not propagate out of the
                    // dispatcher call after the response was sent.
                    dialogHost?.Close();
                }
                catch
                {
                }
            }
        }).Task.Unwrap();
    }
}
