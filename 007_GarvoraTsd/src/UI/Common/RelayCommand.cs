/*
 * Wraps an action and an optional predicate as a WPF command: the parameter is ignored, and
 * availability is re-checked each time CommandManager raises RequerySuggested.
 */
namespace Garvora.Tsd.UI.Common;

using Windows = System.Windows;

/// <summary>
/// Минимальный <see cref="Windows.Input.ICommand"/> поверх делегатов; CanExecuteChanged привязан к
/// <see cref="Windows.Input.CommandManager.RequerySuggested"/>.
/// </summary>
public sealed class RelayCommand(Action run, Func<Boolean>? canRun = null) : Windows.Input.ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => Windows.Input.CommandManager.RequerySuggested += value;
        remove => Windows.Input.CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public Boolean CanExecute(Object? parameter) => canRun?.Invoke() ?? true;

    public void Execute(Object? parameter) => run();
}
