using System.Windows.Controls;

namespace Pelsara.App.Controls;

public partial class OperationsStatusIndicator : UserControl
{
    /// <summary>
    /// Loads the markup, which declares the user control with no child content.
    /// </summary>
    public OperationsStatusIndicator()
    {
        InitializeComponent();
    }
}
