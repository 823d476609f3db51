/*
 * Turns a list group into a summary of how many of its checkers are enabled and how many the
 * current filter hides. The checker setters call NotifyCheckerPropertyChanged, which raises a
 * static event so listeners can refresh these summaries.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    class GroupToMiscTextConverter : IMultiValueConverter
    {
        public static event EventHandler CheckerPropertyChanged;
        static int _refreshCounter;
        /// <summary>
        /// Raised with a null sender whenever a row's Enabled or IsIncluded value changes.
        /// </summary>
        public static void NotifyCheckerPropertyChanged()
        {
            _refreshCounter++;
            CheckerPropertyChanged?.Invoke(null, EventArgs.Empty);
        }
        /// <summary>
        /// Needs at least three values with the group first and the control second, otherwise it
        /// returns an empty string. A checker counts as enabled only when Enabled and IsIncluded
        /// are both true, and as filtered when the view's filter rejects it. With 5 checkers, 2
        /// enabled and 1 filtered, the result is "(2/5 items enabled, 1 filtered out)"; all 5
        /// enabled and none filtered gives "(all enabled)".
        /// </summary>
        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if( values.Length >= 3 && values[0] is CollectionViewGroup group && values[1] is CheckerConfigurationControl chkcfg ) {
                string groupName = group.Name?.ToString();
                if( string.IsNullOrEmpty( groupName ) ) return "";
                var checkers = chkcfg.Checkers.Where( c => c.GroupName == groupName );
                int totalCount = checkers.Count();
                if( totalCount == 0 ) return "";
                int enabledCount = checkers.Count( c => c.Enabled && c.IsIncluded );
                var view = chkcfg.View;
                int visibleCount;
                int filteredCount;
                if (view != null) {
                    visibleCount = checkers.Where(item => view.Filter == null || view.Filter(item)).Count();
                    filteredCount = totalCount - visibleCount;
                } else {
                    visibleCount = totalCount;
                    filteredCount = 0;
                }
                var sb = new StringBuilder();
                sb.Append( '(' );

                if( enabledCount == 0 ) sb.Append( "none" );
                else if( enabledCount == totalCount ) sb.Append( "all" );
                else sb.Append( $"{enabledCount}/{totalCount} item{plural( enabledCount )}" );

                sb.Append( " enabled" );

                // The filtered count is left out while the group is collapsed.
                if( filteredCount > 0 && !chkcfg.IsGroupCollapsed( groupName ) ) {
                    sb.Append( ", " );
                    if( filteredCount == totalCount ) sb.Append( "all" );
                    else sb.Append( $"{filteredCount}" );
                    sb.Append( " filtered out" );
                }

                sb.Append( ')' );

                return sb.ToString();

                // Follows the enabled count, so 1 of 5 reads "1/5 item enabled".
                string plural( int n )=> n != 1 ? "s" : "";
            }
            return "";
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotSupportedException();
        }
    }
}
