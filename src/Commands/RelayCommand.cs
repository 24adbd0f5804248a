/*
 * Adapts a delegate and an optional predicate to WPF's ICommand; CanExecuteChanged is routed to
 * CommandManager.RequerySuggested, so WPF asks CanExecute again on its own after input and after
 * commands run.
 */
using System.Windows.Input;

namespace ObsaVan.Commands
{
    /// <summary>
    /// A command that runs a delegate; without a canExecute it can always run.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// A null parameter reaches the predicate as default(T); a parameter of any other type
        /// disables the command.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || (parameter == null ? _canExecute(default) : parameter is T value && _canExecute(value));

        public void Execute(object parameter) => _execute((T)parameter);
    }
}
