/*
 * Page that exposes its DataContext as a typed StartupPageViewModel; any other non-null
 * DataContext makes the getter throw.
 */
using Pelsara.App.ViewModels.Pages;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace Pelsara.App.Views.Pages;

public partial class StartupPage : Page, INavigableView<StartupPageViewModel>
{
    public StartupPageViewModel ViewModel => (StartupPageViewModel)DataContext;

    public StartupPage()
    {
        InitializeComponent();
    }
}
