using System.Collections;
using System.Windows;
using System.Windows.Data;

namespace TelvoVan.VaCodeInspections.Controls
{
    /// <summary>The Quick Fix list's view over the fixes; a row that heads a group is marked by IsHeader.</summary>
    internal class FlatGroupListCollectionView : ListCollectionView
    {
        public static readonly DependencyProperty IsHeaderProperty =
            DependencyProperty.RegisterAttached("IsHeader", typeof(bool), typeof(FlatGroupListCollectionView), new PropertyMetadata(false));

        public FlatGroupListCollectionView(IList list) : base(list)
        {
        }

        public static bool GetIsHeader(DependencyObject element) => (bool)element.GetValue(IsHeaderProperty);

        public static void SetIsHeader(DependencyObject element, bool value) => element.SetValue(IsHeaderProperty, value);
    }
}
