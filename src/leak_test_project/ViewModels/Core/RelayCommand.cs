/*
 * An ICommand around one action, for bindings whose command is always available. CanExecute always
 * answers true and CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;

namespace leak_test_project.ViewModels.Core
{
    /// <summary>
    /// 항상 실행 가능한 ICommand. 실행 시 CommandParameter를 그대로 넘깁니다.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Subscriptions are dropped because the CanExecute answer never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }
    }
}
