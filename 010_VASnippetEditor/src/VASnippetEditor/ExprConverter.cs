/*
 * Evaluates an expression string, given as the converter parameter, against values from WPF
 * bindings, and also supplies a Freezable data holder. Each converter wraps its bound value or
 * values as named ExprParser.Var objects and hands them to ExprParser.Expression together with a
 * StringWriter that collects messages. Any collected message text becomes an
 * InvalidOperationException. A null result with no messages raises a generic error. Converting
 * back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.IO;
using VaWPFTheming;

namespace VASnippetEditor
{
	public class ExprConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			StringBuilder msg = new StringBuilder();
			using (TextWriter twMessages = new StringWriter(msg))
			{
				// The expression refers to the bound value by the name "value"; a parameter that
				// is not a string reaches the parser as null through the as cast.
				var expr = new ExprParser.Expression(parameter as string, twMessages, new ExprParser.Var("value", value));
				var res = expr.Evaluate();
				// Any text in the message writer counts as failure, even if a result came back. A
				// null result with no messages falls through to the generic exception below.
				if (msg.Length == 0 && res != null)
					return res;
				else if (msg.Length != 0)
					throw new System.InvalidOperationException(msg.ToString());
			}
			throw new System.InvalidOperationException("ExprConverter: Invalid Expression");
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}

	public class MultiExprConverter : IMultiValueConverter
	{
		#region IMultiValueConverter Members

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var vars = new List<ExprParser.Var>();
			for (int i = 0; i < values.Length; i++)
			{
				// Variables are named by position, so three bindings become V0, V1 and V2.
				vars.Add(new ExprParser.Var(String.Format("V{0}", i), values[i]));
			}

			StringBuilder msg = new StringBuilder();
			using (TextWriter twMessages = new StringWriter(msg))
			{
				var expr = new ExprParser.Expression(parameter as string, twMessages, vars.ToArray());
				var res = expr.Evaluate();
				if (msg.Length == 0 && res != null)
					return res;
				else if (msg.Length != 0)
					throw new System.InvalidOperationException(msg.ToString());
			}
			throw new System.InvalidOperationException("ExprConverter: Invalid Expression");
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
	#region BindingProxy
	public class BindingProxy : Freezable
	{
		/// <summary>
		/// Freezable subclasses must implement this; it returns a new, empty proxy.
		/// </summary>
		protected override Freezable CreateInstanceCore()
		{
			return new BindingProxy();
		}

		public object Data
		{
			get { return GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}

		// Using a DependencyProperty as the backing store for Data.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DataProperty =
			DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));


	}
	#endregion //BindingProxy
}
