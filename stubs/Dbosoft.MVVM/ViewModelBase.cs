// Replaces the Dbosoft.MVVM package (a stand-in written for this repo).
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Dbosoft.MVVM;

public abstract class ViewModelBase : ObservableRecipient, IViewModel, IDisposable
{
    protected ViewModelBase(IMessenger messenger) : base(messenger)
    {
    }

    public void Dispose()
    {
        IsActive = false;
        OnDispose();
        GC.SuppressFinalize(this);
    }

    public virtual void OnDispose()
    {
    }
}
