/*
 * Wraps an async delegate as a WPF ICommand: CanExecute blocks re-entry while a run is pending,
 * ExecuteAsync runs the delegate when allowed, and the explicit ICommand.Execute starts it without
 * awaiting, handing any exception to the optional error handler.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JalleLix.Domain
{
    public interface IAsyncCommand : ICommand
    {
        bool CanExecute();

        Task ExecuteAsync();
    }

    public class AsyncCommand : IAsyncCommand
    {
        #region Private Fields

        private readonly Func<bool> _canExecute;
        private readonly IErrorHandler _errorHandler;
        private readonly Func<Task> _execute;

        /// <summary>
        /// Set only while the delegate is being awaited, so a second Execute during that time is
        /// skipped.
        /// </summary>
        private bool _isExecuting;

        #endregion

        #region Constructor

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null, IErrorHandler errorHandler = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _errorHandler = errorHandler;
        }

        #endregion

        #region Events

        public event EventHandler CanExecuteChanged;

        #endregion

        #region Public Methods

        public bool CanExecute()
        {
            // A null predicate counts as true, so without one the command is enabled whenever it
            // is not running.
            return !_isExecuting && (_canExecute?.Invoke() ?? true);
        }

        public async Task ExecuteAsync()
        {
            if (CanExecute())
            {
                try
                {
                    _isExecuting = true;
                    await _execute();
                }
                finally
                {
                    // In finally so the flag clears even when the delegate throws; the exception
                    // still leaves ExecuteAsync.
                    _isExecuting = false;
                }
            }

            RaiseCanExecuteChanged();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Explicit implementations

        bool ICommand.CanExecute(object parameter) => CanExecute();

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        void ICommand.Execute(object parameter) => ExecuteAsync().FireAndForgetSafeAsync(_errorHandler);

        #endregion
    }

    public static class TaskUtilities
    {
        #region Public Methods

        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                // With no handler, the exception is caught and dropped.
                handler?.HandleError(ex);
            }
        }
        #endregion
    }
}
