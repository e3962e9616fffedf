/*
 * Wraps delegates as ICommand for WPF bindings, and AsyncCommand disables itself while its task
 * runs. Callers must call NotifyCanExecuteChanged when the predicate's inputs change, because only
 * AsyncCommand raises it on its own.
 */
using System.Windows.Input;

namespace Renvatec.Presentation.Wpf;

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // A null predicate means the command is always enabled.
        return canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        execute();
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_running && (canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // The flag is set before the await, so a second invocation during the run fails CanExecute
        // and returns at once. The finally block clears it even if execute throws.
        _running = true;
        NotifyCanExecuteChanged();
        try
        {
            await execute();
        }
        finally
        {
            _running = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
