/*
 * Wraps an async delegate as an ICommand: Execute rechecks the optional condition, then awaits the
 * delegate. The command never raises CanExecuteChanged by itself, so owners call
 * RaiseCanExecuteChanged whenever the condition's inputs change.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalleVia.UI;

// Command running an asynchronous action, optionally guarded by a condition.
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no condition the command is always executable, and the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        await _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
