/*
 * ICommand implementations that wrap delegates for binding. RelayCommand ties its
 * CanExecuteChanged to WPF's CommandManager requery, and its Cleanup drops both delegates so the
 * command stops executing. FuncCommand just calls its optional predicate and action.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace VASnippetEditor
{
	public class
	RelayCommand : ICommand
	{
		#region Fields
		private Action _execute;
		private Func<bool> _canExecute;
		#endregion
		#region Constructors
		public RelayCommand(Action execute)
			: this(execute, null)
		{
		}

		public RelayCommand(Action execute, Func<bool> canExecute)
		{
			if (execute == null)
			{
				throw new ArgumentNullException("execute");
			}
			_execute = execute;
			_canExecute = canExecute;
		}
		#endregion
		#region ICommand Members

		public void Cleanup()
		{
			_execute = null;
			_canExecute = null;
		}

		[System.Diagnostics.DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			// After Cleanup this is false; without a predicate it is true.
			return _execute != null && (_canExecute == null ? true : _canExecute());
		}

		public static void RaiseCanExecuteChanged()
		{
			// Asks WPF to requery every command bound through RequerySuggested, not only this one.
			CommandManager.InvalidateRequerySuggested();
		}

		public event EventHandler CanExecuteChanged
		{
			add
			{
				// Commands without a predicate never change state, so handlers are attached only
				// when a predicate exists.
				if (_canExecute != null)
					CommandManager.RequerySuggested += value;
			}

			remove
			{
				if (_canExecute != null)
					CommandManager.RequerySuggested -= value;
			}
		}

		public void Execute(object parameter)
		{
			if (_execute != null)
				_execute();
		}

		public Action CurrentAction { get { return _execute; } }
		#endregion
	}

	public class FuncCommand : ICommand
	{
		Func<bool> m_can_exec;
		Action m_action;

		public FuncCommand(Func<bool> can_exec, Action action)
		{
			m_can_exec = can_exec;
			m_action = action;
		}

		#region ICommand Members

		public bool CanExecute(object parameter)
		{
			// A null predicate means the command can always execute.
			if (m_can_exec == null)
				return true;
			return m_can_exec();
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			if (m_action != null)
				m_action();
		}

		#endregion
	}
}
