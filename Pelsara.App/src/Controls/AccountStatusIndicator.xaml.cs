/*
 * Code-behind for an account button that toggles a popup. Opening the popup hands it this
 * control's DataContext, and any action inside the popup closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelsara.App.Controls;

/// <summary>
/// Interaction logic for AccountStatusIndicator.xaml
/// </summary>
public partial class AccountStatusIndicator : UserControl
{
    public AccountStatusIndicator()
    {
        InitializeComponent();
    }
    private void AccountButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The data context is copied again on each click, so the popup always shows the control's
        // current data.
        AccountPopup.DataContext = DataContext;
        AccountPopup.IsOpen = !AccountPopup.IsOpen;
    }

    private void PopupAction_OnClick(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
    }
}
