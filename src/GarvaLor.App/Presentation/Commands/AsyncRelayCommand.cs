/*
 * Wraps an asynchronous delegate as a WPF command that disables itself while the delegate runs.
 * ExecuteAsync checks CanExecute, sets the busy flag and asks CommandManager to requery, awaits
 * the delegate, then clears the flag and requeries again, so bound controls stay disabled for as
 * long as one run lasts.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GarvaLor.App.Presentation.Commands;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Change notification is the global CommandManager requery event, so state changes only
    /// surface through InvalidateRequerySuggested calls.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
        => await ExecuteAsync().ConfigureAwait(true);

    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
        {
            return;
        }

        // The flag is set before the first await, so a second ExecuteAsync call made while the
        // delegate runs sees CanExecute false and returns at the guard above.
        _isExecuting = true;
        CommandManager.InvalidateRequerySuggested();

        try
        {
            await _execute().ConfigureAwait(true);
        }
        catch
        {
            // View models are responsible for user-facing state; never let an async void
            // command take down the desktop host.
        }
        finally
        {
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
