/*
 * Holds one stat line: Name and Description are fixed at construction, while Value and Total are
 * mutable strings that raise PropertyChanged on each assignment so bound views refresh.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace TelvoVan.VaCodeInspections.PW
{
	/// <summary>
	/// One stat line: a name, its current value and total, and an optional description.
	/// </summary>
	internal sealed class PWStatItem : System.ComponentModel.INotifyPropertyChanged
	{
		public string Name { get; }
		public string Description { get; }
		private string _value;
		private string _total;

		public PWStatItem(string name, string description = null)
		{
			Name = name;
			Description = description;
		}

		public string Value
		{
			get { return _value; }
			// Raises the event on every set, even when the new string equals the old one.
			set { _value = value; OnPropertyChanged(nameof(Value)); }
		}

		public string Total
		{
			get { return _total; }
			set { _total = value; OnPropertyChanged(nameof(Total)); }
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string name)
		{
			// Nothing is raised while no handler is subscribed.
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}
	}
}
