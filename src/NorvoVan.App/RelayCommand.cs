using System.Windows.Input;

namespace NorvoVan.App;

/// <summary>A command whose handlers get the CommandParameter; Refresh() asks bound controls to re-check CanExecute.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no canExecute predicate the command is always enabled, whatever parameter is passed.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => execute(parameter);
    /// <summary>
    /// Raises CanExecuteChanged so bound controls query CanExecute again.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
