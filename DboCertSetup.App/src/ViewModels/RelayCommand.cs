using System.Windows.Input;

namespace DboCertSetup.App.ViewModels;

/// <summary>A command over a delegate; the view model calls RaiseCanExecuteChanged when its state changes.</summary>
public sealed class RelayCommand(Action execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();

    public void Execute(object? parameter) => execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
