using System;
using System.Windows.Input;

namespace EvtaNia.ViewModels.Commands
{
    /// <summary>
    ///     Инструмент DelegateCommand с типизированным параметром.
    /// </summary>
    /// <typeparam name="TParam"></typeparam>
    public class DelegateCommand<TParam> : ICommand
    {
        private readonly Action<TParam> _execute;
        private readonly Func<TParam, bool> _canExecute;

        /// <summary>
        /// The event is forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own and commands never raise this event themselves.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        ///     Создание объекта <see cref="DelegateCommand" />
        /// </summary>
        public DelegateCommand(Action<TParam> execute, Func<TParam, bool> canExecute)
        {
            // A null canExecute means the command is enabled whenever execute is set. A null
            // parameter is passed to canExecute as default(TParam).
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        ///     Создание объекта <see cref="DelegateCommand" />
        /// </summary>
        public DelegateCommand(Action<TParam> execute) :
            this(execute, null)
        {
        }

        /// <summary>
        ///     Проверка возможности выполнить команду
        /// </summary>
        public bool CanExecute(object parameter)
            => _canExecute?.Invoke(parameter == null ? default(TParam) : (TParam)parameter) ?? _execute != null;

        /// <summary>
        /// The parameter is cast directly to TParam.
        /// </summary>
        public void Execute(object parameter)
            => _execute?.Invoke((TParam)parameter);
    }

    /// <summary>
    ///     Инструмент DelegateCommand с объектом <see cref="object" />
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        ///     Создание объекта <see cref="DelegateCommand" />
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            // Without canExecute, the command is enabled whenever execute is not null.
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        ///     Создание объекта <see cref="DelegateCommand" />
        /// </summary>
        public DelegateCommand(Action execute) :
            this(execute, null)
        {
        }

        /// <summary>
        ///     Проверка возможности выполнить команду
        /// </summary>
        public bool CanExecute(object parameter)
            => _canExecute?.Invoke() ?? _execute != null;

        public void Execute(object parameter)
            => _execute?.Invoke();
    }
}
