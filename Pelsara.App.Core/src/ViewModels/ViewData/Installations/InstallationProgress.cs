/*
 * Enumerates the stages of an installation and the kinds of messages reported during it.
 */
namespace Pelsara.App.ViewModels.ViewData.Installations;

public enum InstallationStep
{
    None,
    Prepare,
    Download,
    Install,
    Restart,
    Complete
}

public enum InstallationMessageType
{
    Progress,
    Error,
    Message,
}
