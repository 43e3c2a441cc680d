// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
namespace Wpf.Ui.Abstractions
{
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }
}
