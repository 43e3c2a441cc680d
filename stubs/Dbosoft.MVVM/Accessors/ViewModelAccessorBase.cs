// Replaces the Dbosoft.MVVM package (a stand-in written for this repo).
using System.Linq.Expressions;
using System.Reflection;

namespace Dbosoft.MVVM.Accessors;

public abstract class ViewModelAccessorBase<T> : IViewModelAccessor<T>
{
    private T? _current;
    private Action<T?>? _write;

    public T? Current
    {
        get => _current;
        protected set
        {
            if (EqualityComparer<T?>.Default.Equals(_current, value))
                return;
            var old = _current;
            _current = value;
            // Until AttachCurrent has been called, a new Current is only stored: the old view
            // model is not deactivated, and nothing is written or activated.
            if (_write == null)
                return;
            if (old is IViewModel oldVm)
                oldVm.IsActive = false;
            Publish();
        }
    }

    public void AttachCurrent(Expression<Func<T?>> target)
    {
        if (target.Body is not MemberExpression member)
            throw new ArgumentException("The target must name a property or field.", nameof(target));

        var owner = member.Expression switch
        {
            null => null,
            ConstantExpression c => c.Value,
            var e => Expression.Lambda<Func<object?>>(Expression.Convert(e, typeof(object))).Compile()(),
        };

        _write = member.Member switch
        {
            PropertyInfo p => v => p.SetValue(owner, v),
            FieldInfo f => v => f.SetValue(owner, v),
            _ => throw new ArgumentException("The target must name a property or field.", nameof(target)),
        };
        Publish();
    }

    private void Publish()
    {
        if (_current is IViewModel vm)
            vm.IsActive = true;
        _write!(_current);
    }
}
