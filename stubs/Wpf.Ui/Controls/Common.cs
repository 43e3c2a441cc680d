// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows;

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args)
    where TSender : DependencyObject
    where TArgs : RoutedEventArgs;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Dark,
    Light,
    Danger,
    Success,
    Caution,
    Transparent,
}

public interface IAppearanceControl
{
    ControlAppearance Appearance { get; set; }
}

public interface IIconControl
{
    IconElement? Icon { get; set; }
}

// Values are the glyph code points of the Segoe Fluent Icons / Segoe MDL2 Assets fonts.
public enum SymbolRegular
{
    Home24 = 0xE80F,
    Board20 = 0xF246,
    Image24 = 0xEB9F,
    SlideTextSparkle24 = 0xE786,
    Cube24 = 0xE7B8,
    Circle24 = 0xEA3A,
    Settings24 = 0xE713,
    AppGeneric24 = 0xECAA,
    ErrorCircle20 = 0xE783,
    Dismiss24 = 0xE711,
}
