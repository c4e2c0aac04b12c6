/*
 * Wraps an execute delegate and an optional enable predicate as a WPF ICommand, so view model
 * methods can be bound to controls.
 */
using System;
using System.Windows.Input;
namespace RaltaBex
{
    /// <summary>
    /// Apply MVVM and use the relaycommand
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;
        #endregion // Fields
        #region Constructors
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }
        #endregion // Constructors
        #region ICommand Members
        /// <summary>
        /// Enablement is re-queried whenever WPF's CommandManager suggests it, so callers never
        /// raise CanExecuteChanged themselves.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) 
        { 
            // Without a predicate, the command is always enabled.
            return canExecute == null ? true : canExecute(parameter); 
        }

        public void Execute(object parameter) 
        { 
            execute(parameter); 
        }
        #endregion // ICommand Members 
    }
}
