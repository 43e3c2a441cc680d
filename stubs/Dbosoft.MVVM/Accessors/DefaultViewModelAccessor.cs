// Replaces the Dbosoft.MVVM package (a stand-in written for this repo).
namespace Dbosoft.MVVM.Accessors;

public class DefaultViewModelAccessor<T> : ViewModelAccessorBase<T>
{
    public DefaultViewModelAccessor(T? current)
    {
        Current = current;
    }
}
