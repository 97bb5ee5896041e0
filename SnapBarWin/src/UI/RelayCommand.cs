using System.Windows.Input;

namespace SnapBar.Win.UI;

/// <summary>
/// An <see cref="ICommand"/> around an action, for key bindings. It can always execute.
/// </summary>
public sealed class RelayCommand(Action execute) : ICommand
{
	public event EventHandler? CanExecuteChanged { add { } remove { } }

	public bool CanExecute(object? parameter) => true;

	public void Execute(object? parameter) => execute();
}
