using System.Security.Principal;

namespace Pelsara.App.Services;

/// <summary>
/// The Windows user this process runs as.
/// </summary>
public record UserInfo(string? Sid, bool IsAdmin, bool IsHyperVAdmin)
{
    public static UserInfo CurrentUserInfo()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        // S-1-5-32-578 is the builtin Hyper-V Administrators group.
        var isHyperVAdmin = isAdmin || principal.IsInRole(new SecurityIdentifier("S-1-5-32-578"));
        return new UserInfo(identity.User?.Value, isAdmin, isHyperVAdmin);
    }
}
