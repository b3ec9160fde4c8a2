using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace ClinSchd.Infrastructure.Utilities
{
    /// <summary>
    /// Base for the view models: property change notification, and one command per name, made on
    /// the first request and handed back on every later one.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private readonly Dictionary<string, ICommand> _commands = new Dictionary<string, ICommand>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected ICommand GetCommand(string name, Action<object> execute, Predicate<object> canExecute)
        {
            if (!_commands.TryGetValue(name, out ICommand command))
            {
                command = new RelayCommand(execute, canExecute);
                _commands.Add(name, command);
            }
            return command;
        }

        /// <summary>
        /// CanExecute is asked again whenever WPF suggests a requery, so buttons follow the state
        /// of the view model without each change raising the event itself.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Predicate<object> _canExecute;

            public RelayCommand(Action<object> execute, Predicate<object> canExecute)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter)
            {
                return _canExecute(parameter);
            }

            public void Execute(object parameter)
            {
                _execute(parameter);
            }
        }
    }
}
