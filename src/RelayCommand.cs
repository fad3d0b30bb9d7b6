using System;
using System.Windows.Input;

namespace RalsaVex.Bootstrapper;

/// <summary>
/// An always executable command that runs the action it was given, such as the status window's
/// Cancel button.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute;
    }

    // Never raised, since the command can always execute; the add and remove are empty so the
    // compiler does not warn about an unused event.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
