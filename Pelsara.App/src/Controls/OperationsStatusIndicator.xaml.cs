using System.Windows.Controls;

namespace Pelsara.App.Controls;

public partial class OperationsStatusIndicator : UserControl
{
    /// <summary>
    /// Loads the markup, which declares the status toggle and the operations popup.
    /// </summary>
    public OperationsStatusIndicator()
    {
        InitializeComponent();
    }
}
