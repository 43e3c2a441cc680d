/*
 * Shows transient notifications through a presenter that must be supplied with SetPresenter before
 * anything appears; until then every Show and ShowError call is silently dropped. Plain
 * notifications join title and message into one line, while error notifications shorten the
 * message, use fixed danger styling with a ten-second timeout, and attach exception details as the
 * notification's Tag so a details button can read them.
 */
using Pelsara.App.Controls;
using Wpf.Ui.Controls;

namespace Pelsara.App.Services;

public class TitleBarNotificationService
{
    private TitleBarNotificationPresenter? _presenter;
    
    public void SetPresenter(TitleBarNotificationPresenter presenter)
    {
        _presenter = presenter;
    }
    
    public void Show(string title, string message, ControlAppearance appearance, IconElement icon, TimeSpan timeout, bool immediately = false)
    {
        // Without a presenter there is nowhere to display, so the request is discarded rather than
        // queued.
        if (_presenter is null)
            return;
            
        var notification = new TitleBarNotification(_presenter)
        {
            Title = $"{title} {message}",
            Appearance = appearance,
            Icon = icon,
            Timeout = timeout
        };
        
        notification.Show(immediately);
    }
    
    public void ShowError(string message, Exception? exception = null)
    {
        if (_presenter is null)
            return;
            
        // Details are captured only when an exception is given; a null StackTrace becomes an empty
        // string to satisfy the required property.
        var exceptionData = exception is not null 
            ? new ErrorNotificationData
            {
                Message = message,
                ExceptionType = exception.GetType().Name,
                ExceptionMessage = exception.Message,
                StackTrace = exception.StackTrace ?? ""
            }
            : null;
            
        var shortenedMessage = ShortenMessage(message);
        
        var notification = new TitleBarNotification(_presenter)
        {
            Title = shortenedMessage,
            Appearance = ControlAppearance.Danger,
            Icon = new SymbolIcon(SymbolRegular.ErrorCircle20, 14),
            Timeout = TimeSpan.FromSeconds(10),
            HasDetailsButton = exceptionData is not null,
            Tag = exceptionData
        };
        
        // Errors are shown immediately rather than waiting behind other notifications.
        notification.Show(true);
    }
    
    private static string ShortenMessage(string message, int maxLength = 150)
    {
        // Null, empty or messages of at most maxLength characters are returned unchanged, with no
        // ellipsis.
        if (string.IsNullOrEmpty(message) || message.Length <= maxLength)
            return message;
            
        // Try to break at word boundary
        var shortened = message.Substring(0, maxLength);
        var lastSpace = shortened.LastIndexOf(' ');
        
        // With maxLength 150, a last space at index 120 cuts the text to 120 characters plus
        // "...", but a last space at index 40, or none at all (-1), keeps the hard 150-character
        // cut.
        if (lastSpace > maxLength / 2) // Only break at word if it's not too far back
            shortened = message.Substring(0, lastSpace);
            
        return shortened + "...";
    }
}

public class ErrorNotificationData
{
    public required string Message { get; init; }
    public required string ExceptionType { get; init; }
    public required string ExceptionMessage { get; init; }
    public required string StackTrace { get; init; }
}
