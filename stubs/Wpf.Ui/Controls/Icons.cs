// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public abstract class IconElement : FrameworkElement
{
    private UIElement? _child;

    // Coerce callback for Icon properties: a bare symbol becomes a SymbolIcon.
    public static object? Coerce(DependencyObject d, object? baseValue) =>
        baseValue is SymbolRegular symbol ? new SymbolIcon(symbol) : baseValue;

    protected void SetChild(UIElement child)
    {
        if (_child != null)
            RemoveVisualChild(_child);
        _child = child;
        AddVisualChild(child);
        InvalidateMeasure();
    }

    protected override int VisualChildrenCount => _child == null ? 0 : 1;

    protected override Visual GetVisualChild(int index) =>
        _child ?? throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_child == null)
            return default;
        _child.Measure(availableSize);
        return _child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _child?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Home24, (d, _) => ((SymbolIcon)d).UpdateGlyph()));

    /// <summary>
    /// The glyph is drawn from the Segoe icon fonts that come with Windows. WPF-UI draws
    /// SymbolRegular values from its bundled Fluent System Icons font instead.
    /// </summary>
    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public SymbolIcon()
    {
        SetChild(_glyph);
        UpdateGlyph();
    }

    // The icon font has no filled variants, so filled only keeps the caller's shape.
    public SymbolIcon(SymbolRegular symbol, double fontSize = 14, bool filled = false) : this()
    {
        Symbol = symbol;
        _glyph.FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void UpdateGlyph() => _glyph.Text = char.ConvertFromUtf32((int)Symbol);
}

public class ImageIcon : IconElement
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(ImageIcon),
        new PropertyMetadata(null, (d, e) => ((ImageIcon)d)._image.Source = (ImageSource?)e.NewValue));

    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public ImageIcon()
    {
        SetChild(_image);
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }
}
