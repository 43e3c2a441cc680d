/*
 * Defines the contract for navigable pages: each page exposes naming and header data, a settable
 * parent and current child, and receives view data and string commands through IViewDataProvider.
 */
using Dbosoft.MVVM;

namespace Pelsara.App.ViewModels.Pages;

public interface IPageViewModel : IViewModel, IViewDataProvider
{
    string PageName { get; }
    string HeaderTitle { get;  }
    string Path { get; }
    PageViewModel? Parent { get; set; }

    string? Instance { get; }
    bool ShowHeader { get; }
    IPageViewModel? GetChildView( string page, object? state);

    IPageViewModel? CurrentChildView { get; set; }

    bool TryHandleBack();
    void SetNavigationTarget(object target);
}

public interface IViewDataProvider
{
    object? GetViewData();

    void HandleCommand(string command, string? data);

}
