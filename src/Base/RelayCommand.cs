/*
 * Wraps a delegate as an ICommand so XAML bindings can run it. The command is always enabled, and
 * WPF's CommandManager decides when bound controls ask CanExecute again.
 */
using System;
using System.Windows.Input;

namespace SelfUI.Base
{
    /// <summary>
    /// An ICommand that runs the given action with the command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            // A null action is refused here, so Execute never has to check it.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
