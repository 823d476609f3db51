using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TelvoVan.VaCodeInspections.ViewModels;
using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections.Controls
{
	internal static class ExtensionMethods
	{
		/// <summary>
		/// Returns the SelectedItems of the selection, but filtered by the ItemsCount, so that if both item and group are checked, the underlying item only counts once.
		/// </summary>
		/// <param name="_this"></param>
		/// <returns></returns>
		internal static IList SelectedItems_workaround(this SortableListView _this)
		{
			var all = new HashSet<QuickFixViewModel>(QuickFixControlViewModel.GetActionableItems(_this.Items));
			var selected = new HashSet<QuickFixViewModel>(QuickFixControlViewModel.GetActionableItems(_this.SelectedItems));
            selected.IntersectWith(all);
			return selected.ToList().AsReadOnly();
		}
	}
}
