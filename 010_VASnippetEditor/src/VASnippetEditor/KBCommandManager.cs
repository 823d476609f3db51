/*
 * Window-wide keyboard shortcuts grouped into named sections. Each command is registered in a
 * section and either focuses an element, clicks a button or toggles a check box, or calls a
 * function. The window's PreviewKeyDown handler scans every section not listed in DisabledSections
 * and runs an enabled command whose gesture matches the key and the exact modifiers. Everything is
 * released when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using VaWPFTheming;


namespace VASnippetEditor
{
	internal class KBCommandManager
	{
		Window m_wnd;
		/// <summary>
		/// Maps each section name to its commands in registration order; the key handler checks
		/// them in that order.
		/// </summary>
		Dictionary<string, List<KBCommand>> m_cmds = new Dictionary<string, List<KBCommand>>();
		List<string> m_disabled_sections = new List<string>();

		public KBCommandManager(Window wnd)
		{
			m_wnd = wnd;
			m_wnd.PreviewKeyDown += m_wnd_PreviewKeyDown;
			m_wnd.Closed += m_wnd_Closed;
		}

		void m_wnd_Closed(object sender, EventArgs e)
		{
			Cleanup();
		}

		void Cleanup()
		{
			foreach (var kv in m_cmds)
			{
				foreach (var cmd in kv.Value)
				{
					cmd.Cleanup();
				}
			}
			m_cmds.Clear();
			m_disabled_sections.Clear();
			if (m_wnd != null)
			{
				m_wnd.PreviewKeyDown -= m_wnd_PreviewKeyDown;
				m_wnd.Closed -= m_wnd_Closed;
				m_wnd = null;
			}
		}

		/// <summary>
		/// Callers add or remove section names on this live list to switch whole sections off and
		/// on without unregistering them.
		/// </summary>
		public List<string> DisabledSections { get { return m_disabled_sections; } }

		public KBCommand Add(string section, KBCommand cmd)
		{
			List<KBCommand> cmds;
			if (!m_cmds.TryGetValue(section, out cmds))
			{
				cmds = new List<KBCommand>();
				m_cmds[section] = cmds;
			}
			cmds.Add(cmd);
			return cmd;
		}

		public KBCommand AddFocus(string section, UIElement elm, params string[] gestures)
		{
			return Add(section, new KBFocusCommand(elm, gestures));
		}

		public KBCommand AddClick(string section, UIElement elm, string prompt, params string[] gestures)
		{
			return Add(section, new KBClickCommand(elm, prompt, gestures));
		}

		public KBCommand AddFunc(string section, Func<bool> func, Func<bool> enabled_func, params string[] gestures)
		{
			return Add(section, new KBFuncCommand(func, enabled_func, gestures));
		}

		private void m_wnd_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Iterates a copy of the sections so that a command's Exec can add new sections
			// without breaking the enumeration.
			foreach (var kv in m_cmds.ToList())
			{
				if (!DisabledSections.Contains(kv.Key))
				{
					foreach (var cmd in kv.Value)
					{
						if (cmd.Enabled)
						{
							// When Alt is held, WPF reports Key.System and puts the real key in
							// SystemKey.
							Key key = e.Key == Key.System ? e.SystemKey : e.Key;
							if (cmd.Matches(key, Keyboard.Modifiers))
							{
								cmd.Exec();
								e.Handled = true;
								// This ends only the scan of the current section; later sections
								// are still checked and can run their own match for the same key.
								break;
							}
						}
					}
				}
			}
		}
	}

	internal abstract class KBCommand
	{
		protected List<KeyGesture> m_kg_list = new List<KeyGesture>();

		public KBCommand(params KeyGesture[] gestures)
		{
			m_kg_list.AddRange(gestures);
		}

		/// <summary>
		/// Each string is parsed by KeyGestureConverter, for example "Ctrl+Shift+F"; a string it
		/// cannot parse throws here.
		/// </summary>
		public KBCommand(params string[] gestures)
		{
			KeyGestureConverter kgc = new KeyGestureConverter();
			foreach (var str in gestures)
			{
				m_kg_list.Add(kgc.ConvertFromString(str) as KeyGesture);
			}
		}

		public abstract bool Enabled { get; }

		public abstract bool Exec();

		public virtual List<KeyGesture> Gestures { get { return m_kg_list; } }

		public virtual bool Matches(Key key, ModifierKeys modifiers)
		{
			if (!Enabled)
				return false;

			foreach (var kg in m_kg_list)
			{
				// Modifiers must be equal, not just included: a Ctrl+F gesture does not match
				// Ctrl+Shift+F.
				if (kg.Key == key && modifiers == kg.Modifiers)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Drops the gesture list; the manager calls this only from its own Cleanup, which then
		/// empties every section.
		/// </summary>
		public virtual void Cleanup()
		{
			m_kg_list.Clear();
			m_kg_list = null;
		}
	}

	internal class KBFuncCommand : KBCommand
	{
		Func<bool> m_func;
		Func<bool> m_enabled_func;

		public KBFuncCommand(Func<bool> func, Func<bool> enabled_func, params KeyGesture[] gestures) : base(gestures)
		{
			m_func = func;
			m_enabled_func = enabled_func;
		}

		public KBFuncCommand(Func<bool> func, Func<bool> enabled_func, params string[] gestures) : base(gestures)
		{
			m_func = func;
			m_enabled_func = enabled_func;
		}

		public override void Cleanup()
		{
			base.Cleanup();
			m_func = null;
			m_enabled_func = null;
		}

		/// <summary>
		/// Without an enabled check, the command counts as enabled whenever a function was given.
		/// </summary>
		public override bool Enabled { get { return m_enabled_func != null ? m_enabled_func() : m_func != null; } }

		public override bool Exec()
		{
			if (!Enabled)
				return false;
			return m_func();
		}
	}

	internal class KBFocusCommand : KBCommand
	{
		private UIElement m_elm;

		public KBFocusCommand(UIElement elm, params KeyGesture[] gestures) : base(gestures)
		{
			m_elm = elm;
		}

		public KBFocusCommand(UIElement elm, params string[] gestures) : base(gestures)
		{
			m_elm = elm;
		}

		public override void Cleanup()
		{
			base.Cleanup();
			m_elm = null;
		}

		public override bool Enabled { get { return m_elm != null && m_elm.IsEnabled; } }

		public override bool Exec()
		{
			if (!Enabled)
				return false;

			if (m_elm.IsEnabled)
			{
				m_elm.Focus();
			}
			return m_elm.IsEnabled;
		}
	}

	internal class KBClickCommand : KBCommand
	{
		private UIElement m_elm;
		private string m_prompt;

		public KBClickCommand(UIElement elm, string prompt, params KeyGesture[] gestures) : base(gestures)
		{
			m_elm = elm;
			m_prompt = prompt;
		}

		public KBClickCommand(UIElement elm, string prompt, params string[] gestures) : base(gestures)
		{
			m_elm = elm;
			m_prompt = prompt;
		}

		public override void Cleanup()
		{
			base.Cleanup();
			m_elm = null;
		}

		public override bool Enabled { get { return m_elm != null && m_elm.IsEnabled; } }

		public override bool Exec()
		{
			if (!Enabled)
				return false;

			if (m_elm.IsEnabled)
			{
				if( m_elm is Button)
				{
					// Invoking through the automation peer raises the button's Click and runs its
					// command, as a real click would.
					var btn_pr = new ButtonAutomationPeer(m_elm as Button).GetPattern(PatternInterface.Invoke) as IInvokeProvider;
					
					bool do_action = true;
					// A non-empty prompt asks OK/Cancel first; Cancel skips the click, but Exec
					// still returns whether the element is enabled.
					if (!String.IsNullOrEmpty(m_prompt))
					{
						var res = MessageCenter.ShowQuestion(m_prompt, MessageBoxButton.OKCancel);
						if (res == MessageBoxResult.Cancel)
							do_action = false;
					}
					if( do_action )
						btn_pr.Invoke();
				}
				else if (m_elm is CheckBox)
				{
					var cb_pr = new CheckBoxAutomationPeer(m_elm as CheckBox).GetPattern(PatternInterface.Toggle) as IToggleProvider;

					bool do_action = true;
					if (!String.IsNullOrEmpty(m_prompt))
					{
						var res = MessageCenter.ShowQuestion(m_prompt, MessageBoxButton.OKCancel);
						if (res == MessageBoxResult.Cancel)
							do_action = false;
					}
					if (do_action)
						cb_pr.Toggle();
				}

			}
			// Elements other than Button and CheckBox are left untouched, yet still report success
			// while they are enabled.
			return m_elm.IsEnabled;
		}
	}
}
