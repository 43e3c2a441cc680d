/*
 * Navigation entry that builds its page view model through the parent on the first access of
 * Instance and reuses it afterwards. Setting Visible notifies the parent with this item, but only
 * when the value actually changes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Pelsara.App.ViewModels.Pages;

namespace Pelsara.App.ViewModels.ViewData;

public class NavigationItem<TViewModel>(INavigationViewParent parent) : INavigationItem
    where TViewModel : class, IPageViewModel
{
    private INavigationViewParent _parent = parent;
    private TViewModel? _instance;
    private bool _visible = true;
    
    public IconType Icon { get; init; }
    public Type ViewType => typeof(TViewModel);
    [field: AllowNull, MaybeNull]
    public required string Title { get; init; }
    [field: AllowNull, MaybeNull]
    public required string Tag { get; init; }

    public TViewModel Instance => _instance ??= _parent.CreateViewModel<TViewModel>();

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
                return;
            _visible = value;
            _parent.VisibleChanged(this);
        }
    }

    /// <summary>
    /// Hands callers holding only INavigationItem the same cached typed instance.
    /// </summary>
    IPageViewModel INavigationItem.Instance => Instance;
}
