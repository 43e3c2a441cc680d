/*
 * COM-visible record of the account's sign-in state and analytics opt-out.
 */
using System.Runtime.InteropServices;

namespace Pelsara.App.Framework.BrowserBridge;

[ComVisible(true)]
public record AccountInfoData(bool SignedIn, bool SigningIn, string? DisplayName, string? Email, string? UserId, bool AnalyticsOptOut)
{
}
