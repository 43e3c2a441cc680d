// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows.Input;

namespace Wpf.Ui.Input;

public interface IRelayCommand : ICommand
{
    void NotifyCanExecuteChanged();
}

public class RelayCommand<T> : IRelayCommand
{
    private readonly Action<T?> _execute;

    public RelayCommand(Action<T?> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Always true here; Wpf.Ui's RelayCommand can consult a canExecute predicate.
    /// </summary>
    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter is T t ? t : default);

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
