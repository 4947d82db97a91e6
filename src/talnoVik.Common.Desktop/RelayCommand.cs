using System;
using System.Windows.Input;

namespace talnoVik.Common.Desktop
{
    /// <summary>
    /// A command that relays its execution to an action and its availability to a function.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// Neither delegate may be null, because both are called without a check.
        /// </summary>
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <inheritdoc cref="ICommand"/>
        public event EventHandler CanExecuteChanged
        {
            // WPF raises RequerySuggested on input and focus changes, so bound controls re-check
            // CanExecute then. CommandManager holds these handlers weakly.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <inheritdoc cref="ICommand"/>
        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        /// <inheritdoc cref="ICommand"/>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
