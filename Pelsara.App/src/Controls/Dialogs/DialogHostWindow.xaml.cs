using System.Windows.Controls;

namespace Pelsara.App.Controls.Dialogs;

/// <summary>
/// A borderless, transparent window laid over the main window to carry one content dialog.
/// </summary>
public partial class DialogHostWindow
{
    public DialogHostWindow()
    {
        InitializeComponent();
    }

    public ContentPresenter GetDialogHost() => DialogHost;
}
