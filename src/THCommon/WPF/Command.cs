/*
 * An ICommand whose enabled state is fixed at construction; Execute passes the command parameter
 * straight to the given action.
 */
using System;
using System.Windows.Input;

namespace THCommon.WPF
{
    public class Command : ICommand
    {
        private readonly Action<object> execute;
        private readonly bool           canExecute;

        /// <summary>
        /// Handlers are discarded, since the fixed canExecute value never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public Command(Action<object> execute, bool canExecute)
        {
            this.execute    = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return canExecute;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
