// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public interface INavigationViewItem
{
    string TargetPageTag { get; set; }
    Type? TargetPageType { get; set; }
    IconElement? Icon { get; set; }
}

// A menu entry; a click asks the owning NavigationView to navigate to TargetPageType.
public class NavigationViewItem : ButtonBase, INavigationViewItem, IIconControl
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem),
        new PropertyMetadata(null, null, IconElement.Coerce));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem),
            new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    /// <summary>
    /// This stub's only constructor needs a name, a symbol and a target page, so the item cannot be
    /// created from XAML. WPF-UI's NavigationViewItem also has a parameterless constructor.
    /// </summary>
    public NavigationViewItem(string name, SymbolRegular icon, Type targetPageType)
    {
        Content = name;
        Icon = new SymbolIcon(icon);
        TargetPageType = targetPageType;
    }

    public string TargetPageTag { get; set; } = string.Empty;

    public Type? TargetPageType { get; set; }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected override void OnClick()
    {
        base.OnClick();
        DependencyObject? parent = this;
        while (parent != null && parent is not NavigationView)
            parent = VisualTreeHelper.GetParent(parent);
        (parent as NavigationView)?.OnItemClicked(this);
    }
}
