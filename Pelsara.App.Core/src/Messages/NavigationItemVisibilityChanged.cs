/*
 * Record wrapping one INavigationItem; equality follows that item's own Equals.
 */
using Pelsara.App.ViewModels.ViewData;

namespace Pelsara.App.Messages;

public record NavigationItemVisibilityChanged(INavigationItem Item);
