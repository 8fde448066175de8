using System;
using System.Windows.Input;

namespace RevitPlugin_Solvivo_rest.UI.Helpers
{
    /// <summary>
    /// An <see cref="ICommand"/> that runs an action; it can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// Subscriptions are discarded and the event is never raised, because CanExecute always
        /// returns true.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
