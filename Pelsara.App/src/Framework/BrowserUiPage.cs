/*
 * Generic page for a view model that is filled with a BrowserUIControl and keeps the navigation
 * header in step with the view model's HeaderTitle. It re-subscribes to PropertyChanged whenever
 * the DataContext changes. It refreshes the header at that point and again on each HeaderTitle
 * change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Pelsara.App.Controls;
using Pelsara.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace Pelsara.App.Framework;

public class BrowserUiPage<TViewModel>
    : Page, INavigableView<TViewModel> where TViewModel : class, IPageViewModel
{
    private INotifyPropertyChanged? _observed;

    public BrowserUiPage()
    {
        Content = new BrowserUIControl();
        DataContextChanged += OnDataContextChanged;
    }

    public TViewModel ViewModel => (TViewModel)DataContext;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model first, so a replaced view model keeps no handler pointing
        // at this page.
        if (_observed != null)
        {
            _observed.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _observed = e.NewValue as INotifyPropertyChanged;

        if (_observed != null)
        {
            _observed.PropertyChanged += OnViewModelPropertyChanged;
        }

        UpdateHeader();
    }
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IPageViewModel.HeaderTitle))
        {
            UpdateHeader();
        }
    }

    private void UpdateHeader()
    {
        // A null title leaves the previously set header in place.
        if (DataContext is IPageViewModel vm && vm.HeaderTitle is { } title)
        {
            NavigationView.SetHeaderContent(this, title);
        }
    }

}
