using System;
using System.Windows.Input;

namespace RecDown;

/// <summary>把一个 Action 当成 ICommand，用在快捷键上。</summary>
public sealed class RelayCommand(Action action) : ICommand
{
    // The command can always run, so there is never a change to announce.
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => action();
}
