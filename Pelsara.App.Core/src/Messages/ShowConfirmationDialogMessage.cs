/*
 * Describes a confirmation dialog to show: title, content, button labels defaulting to Confirm and
 * Cancel, optional template key and validation callback, and the response object to return.
 */
using System;

namespace Pelsara.App.Messages;
public class ShowConfirmationDialogMessage
{
    public required string Title { get; init; }
    public required object Content { get; init; }
    public string PrimaryButtonText { get; init; } = "Confirm";
    public string CloseButtonText { get; init; } = "Cancel";
    public string? ContentTemplateKey { get; init; }
    public Func<object, bool>? ValidationCallback { get; init; }
    public required IConfirmationResponse ResponseMessage { get; init; }
}
