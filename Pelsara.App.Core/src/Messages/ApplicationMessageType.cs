/*
 * Kinds of app-level messages, from exit and restart to suspend and elevate.
 */
namespace Pelsara.App.Messages;

public enum ApplicationMessageType
{
    Exit,
    ShowWindow,
    Restart,
    Activated,
    Deactivated,
    WebView2Installed,
    AppShutDown,
    WillSuspend,
    WillResume,
    Elevate
}
