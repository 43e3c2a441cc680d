/*
 * Adds no behavior to SplitViewModel; only the type itself differs.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Pelsara.App.ViewModels.Layouts;

public class VerticalSplitViewModel : SplitViewModel
{
    public VerticalSplitViewModel(IMessenger messenger) : base(messenger)
    {
    }
}
