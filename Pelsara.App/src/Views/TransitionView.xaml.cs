using System.Windows.Controls;

namespace Pelsara.App.Views;

public partial class TransitionView : UserControl
{
    /// <summary>
    /// Plain XAML-backed control with no code-behind logic.
    /// </summary>
    public TransitionView()
    {
        InitializeComponent();
    }
}
