// Replaces the Dbosoft.MVVM package (a stand-in written for this repo).
using System.ComponentModel;

namespace Dbosoft.MVVM;

public interface IViewModel : INotifyPropertyChanged
{
    bool IsActive { get; set; }
}

public interface IContentView : IViewModel;

public interface IHasInitialize
{
    void Initialize();
}

public interface IHasDependencies
{
    void InitializeDependencies(IServiceProvider serviceProvider);
}

public interface IViewModelFactory
{
    TVm CreateViewModel<TVm>() where TVm : class, IViewModel;
    IViewModel CreateViewModel(Type viewModelType);
}
