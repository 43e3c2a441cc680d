/*
 * Adds no behavior to SplitViewModel; only the type itself differs.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Pelsara.App.ViewModels.Layouts;

public class HorizontalSplitViewModel : SplitViewModel
{
    public HorizontalSplitViewModel(IMessenger messenger) : base(messenger)
    {
    }
}
