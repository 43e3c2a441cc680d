// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button, IIconControl
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Button),
        new PropertyMetadata(null, null, IconElement.Coerce));

    static Button()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

/// <summary>
/// Unlike WPF-UI's HyperlinkButton, this stub has no NavigateUri property, so a click opens no
/// link.
/// </summary>
public class HyperlinkButton : Button
{
    static HyperlinkButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HyperlinkButton),
            new FrameworkPropertyMetadata(typeof(HyperlinkButton)));
    }
}

public class DropDownButton : Button
{
    public static readonly DependencyProperty FlyoutProperty = DependencyProperty.Register(
        nameof(Flyout), typeof(object), typeof(DropDownButton), new PropertyMetadata(null));

    static DropDownButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton),
            new FrameworkPropertyMetadata(typeof(DropDownButton)));
    }

    public object? Flyout
    {
        get => GetValue(FlyoutProperty);
        set => SetValue(FlyoutProperty, value);
    }

    protected override void OnClick()
    {
        base.OnClick();
        if (Flyout is ContextMenu menu)
        {
            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}

/// <summary>
/// This is an empty subclass. WPF-UI's DynamicScrollViewer also tracks whether the user is
/// scrolling, and this stub does not.
/// </summary>
public class DynamicScrollViewer : ScrollViewer;
