using System.Windows.Input;

namespace ZalriTia.Commands;

/// <summary>
/// Command that runs the given action; it can always execute.
/// </summary>
public class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
