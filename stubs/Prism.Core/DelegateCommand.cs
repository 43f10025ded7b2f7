// Stand-in for the Prism.Core package, which the package registry does not serve. It holds only
// what src/ calls: DelegateCommand, DelegateCommand<T> and ObservesProperty.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// Command that runs an action and can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _executeMethod;

        public DelegateCommand(Action executeMethod)
        {
            _executeMethod = executeMethod;
        }

        // CanExecute never changes, so there is nothing to raise.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _executeMethod();
    }

    /// <summary>
    /// Command with a typed parameter whose CanExecute is re-queried when an observed property
    /// changes.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _executeMethod;
        private readonly Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod;
            _canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecuteMethod((T)parameter);

        public void Execute(object parameter) => _executeMethod((T)parameter);

        /// <summary>
        /// Raises CanExecuteChanged whenever the property's owner raises PropertyChanged for it.
        /// </summary>
        /// <param name="propertyExpression">The property, such as () => IsGenerating.</param>
        /// <returns>This command.</returns>
        public DelegateCommand<T> ObservesProperty<TProperty>(Expression<Func<TProperty>> propertyExpression)
        {
            var member = (MemberExpression)propertyExpression.Body;
            var owner = (INotifyPropertyChanged)Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            owner.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == member.Member.Name) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            };
            return this;
        }
    }
}
