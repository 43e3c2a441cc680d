/*
 * Describes navigation menu entries by icon, title, tag and view type, along with a parent that is
 * notified of visibility changes and creates page view models.
 */
using Dbosoft.MVVM;
using Pelsara.App.ViewModels.Pages;

namespace Pelsara.App.ViewModels.ViewData;

public interface INavigationItem
{
    /// <summary>
    /// Icon, Title and Tag are init-only and are fixed once the item is built, while Visible can
    /// still change afterwards.
    /// </summary>
    IconType Icon { get; init; }

    Type ViewType { get; }

    string Title { get; init; }
    string Tag { get; init; }

    IPageViewModel? Instance { get; }

    bool Visible { get; set; }

}

public interface INavigationViewParent
{

    void VisibleChanged(INavigationItem item);

    /// <summary>
    /// The constraint limits this to reference types implementing IPageViewModel.
    /// </summary>
    TViewModel CreateViewModel<TViewModel>()
        where TViewModel : class, IPageViewModel;
}

public enum IconType
{
    Home,
    Apps,
    Catlets,
    Genes,
    Volumes,
    Projects,
    Identities,
    Settings
}
