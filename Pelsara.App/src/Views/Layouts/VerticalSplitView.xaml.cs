/*
 * Code-behind for a user control whose whole layout comes from its XAML.
 */
using System.Windows.Controls;

namespace Pelsara.App.Views.Layouts;

public partial class VerticalSplitView : UserControl
{
    public VerticalSplitView()
    {
        InitializeComponent();
    }
}
