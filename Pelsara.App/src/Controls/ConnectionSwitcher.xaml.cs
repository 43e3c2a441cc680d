/*
 * Builds the connection picker menu at runtime from ShellViewModel. The compact button opens its
 * context menu above itself. Each time the menu opens, it is rebuilt from the refreshed
 * connections, grouped by configuration, with an avatar per item, an optional elevation entry and
 * a manage entry. Picking an item sets the view model's current connection.
 * HexColorToBrushConverter turns hex strings into avatar brushes with a theme fallback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Pelsara.App.ViewModels;
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Controls;

/// <summary>
/// Any string ColorConverter accepts, such as "#FF8800", becomes a solid brush. Null, blank or
/// malformed input gets the accent brush, or gray when that resource or the application is absent.
/// </summary>
public class HexColorToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch (FormatException) { }
        }
        return Application.Current?.TryFindResource("AccentFillColorDefaultBrush") as Brush
               ?? Brushes.Gray;
    }

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public partial class ConnectionSwitcher : UserControl
{
    /// <summary>
    /// Shared by all instances because the converter holds no state.
    /// </summary>
    private static readonly HexColorToBrushConverter AvatarBrushConverter = new();

    public ConnectionSwitcher()
    {
        InitializeComponent();
    }
    
    private void CompactConnectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The pattern matches only when the sender has a context menu.
        if (sender is FrameworkElement { ContextMenu: { } menu } element)
        {
            // anchor popup above the button
            menu.PlacementTarget = element;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }
    }

    private void ConnectionMenu_OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        if (DataContext is not ShellViewModel vm) return;

        // The menu is cleared and rebuilt on every open, so items and their captured view model
        // always match the current connection list.
        vm.RefreshConnections();

        menu.Items.Clear();

        // Connections sharing a display name, or the raw configuration when the name is null, form
        // one group, in order of first appearance.
        var grouped = vm.Connections
            .GroupBy(c => c.ConfigurationDisplayName ?? c.Configuration)
            .ToList();

        // With a single group, the disabled header items are left out entirely.
        var multipleConfigurations = grouped.Count > 1;

        foreach (var group in grouped)
        {
            // Group header — only when there are multiple configurations
            if (multipleConfigurations)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = group.Key,
                    IsEnabled = false,
                    FontSize = 11
                });
            }

            foreach (var conn in group)
            {
                var isSelected = Equals(conn, vm.CurrentConnection);
                var item = new MenuItem();
                item.Header = conn.Name;
                // The tag carries the connection to OnConnectionItemClick.
                item.Tag = conn;
                item.Icon = CreateAvatar(conn.Initials, conn.AvatarColor, 20);
                item.FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal;
                item.InputGestureText = conn.IsDefault ? "default" : null;
                item.Click += OnConnectionItemClick;
                menu.Items.Add(item);
            }
        }

        // A separator is added only when connection items exist above it.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        // Elevation entry
        if (vm.CanElevateForSystemClient)
        {
            var elevate = new MenuItem
            {
                Header = "Elevate for system-client",
                Icon = new TextBlock
                {
                    Text = "\uE7EF", // shield-ish glyph
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                ToolTip = "Restart elevated to access local pelsara-zero as the system client.",
            };
            elevate.Click += (_, _) => vm.ElevateForSystemClientCommand.Execute(null);
            menu.Items.Add(elevate);
        }

        // Manage connections shortcut
        var manage = new MenuItem { Header = "Manage connections…" };
        manage.Click += (_, _) => vm.OpenConnectionSettingsCommand.Execute(null);
        menu.Items.Add(manage);
    }

    /// <summary>
    /// Items without a connection tag, such as group headers, are ignored.
    /// </summary>
    private void OnConnectionItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel vm) return;
        if (sender is MenuItem { Tag: ClientWithConfiguration conn })
            vm.CurrentConnection = conn;
    }
    /// <summary>
    /// Draws a circle of diameter size; for 20, the corner radius is 10. Missing initials show "?",
    /// and the text falls back to white.
    /// </summary>
    private Border CreateAvatar(string? initials, string? hexColor, double size)
    {
        var bg = (Brush)AvatarBrushConverter.Convert(hexColor, typeof(Brush), null!,
            System.Globalization.CultureInfo.InvariantCulture);
           
        var fg = TryFindResource("TextOnAccentFillColorPrimaryBrush") as Brush
                 ?? Brushes.White;

        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = bg,
            Child = new TextBlock
            {
                Text = initials ?? "?",
                Foreground = fg,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }
}
