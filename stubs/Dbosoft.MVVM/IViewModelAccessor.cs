// Replaces the Dbosoft.MVVM package (a stand-in written for this repo).
using System.Linq.Expressions;

namespace Dbosoft.MVVM;

public interface IViewModelAccessor<T>
{
    T? Current { get; }

    // Writes Current into the member the expression names, activates it, and repeats both whenever Current changes.
    void AttachCurrent(Expression<Func<T?>> target);
}
