/*
 * Adapts plain delegates to the WPF ICommand interface. The parameterless constructor wraps its
 * delegates in lambdas that ignore the command parameter and passes them to the parameter-taking
 * constructor.
 */
using System.Windows.Input;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// ICommand som delegerar till metoder. CanExecuteChanged följer
    /// <see cref="CommandManager.RequerySuggested"/>, så <c>CommandManager.InvalidateRequerySuggested()</c>
    /// uppdaterar alla kommandon.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        /// <summary>
        /// When canExecute is null it stays null rather than being wrapped, so CanExecute falls
        /// back to true.
        /// </summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are not stored here; they go straight to CommandManager.RequerySuggested, so
        /// this command raises no change notification of its own.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
