namespace Pelsara.App.Messages;

/// <summary>
/// Sent when the embedded browser could not be initialized.
/// </summary>
public record WebViewInitFailed;
