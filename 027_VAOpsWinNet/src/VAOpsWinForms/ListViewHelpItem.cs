/*
 * Narrows a list view's help item to chosen columns and, optionally, to focus. With reportFocus
 * false, focus events are not passed to the base and IsFocusVisible stays false. When columns are
 * given, IsMouseOver is true only while the mouse is over one of those columns.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using VAOpsWinNet;

namespace VAOpsWinForms
{
    public class ListViewHelpItem : HelpItem
    {

        private int[] _columns;
        private bool _reportFocus;

        /// <summary>
        /// Initializes a new instance of the ListViewHelpItem class.
        /// </summary>
        /// <param name="columns">The columns to use this help file with. The ListViewHelpItem will return true as it IsMouseOver property only if over one of these columns (if specified).</param>
        public ListViewHelpItem(ListView lw, bool reportFocus, string file, params int[] columns) : base(lw, file)
        {
            _columns = columns;
            _reportFocus = reportFocus;
        }

        public override bool Equals(HtmlHelpItem other)
        {
            var lvi = other as ListViewHelpItem;

            // Two items match when the base comparison holds and the column arrays are the same
            // reference (including both null) or hold equal elements in the same order, so {1,2}
            // and {2,1} differ.
            return base.Equals(other) && lvi != null
                && (_columns == lvi._columns || (_columns != null && lvi._columns != null && _columns.SequenceEqual(lvi._columns)));
        }

        public override bool IsFocusVisible => _reportFocus && base.IsFocusVisible;

        protected override void OnGotKeyboardFocus(object sender, EventArgs e)
        {
            if (_reportFocus)
                base.OnGotKeyboardFocus(sender, e);
        }

        protected override void OnLostKeyboardFocus(object sender, EventArgs e)
        {
            if (_reportFocus)
                base.OnLostKeyboardFocus(sender, e);
        }

        public override bool IsMouseOver
        {
            get
            {
                if ((_columns == null) || (_columns.Length == 0))
                    return base.IsMouseOver;

                if (base.IsMouseOver)
                {
                    ListView lv = Target as ListView;

                    var pt = lv.PointToClient(Control.MousePosition);

                    int[] cw = new int[lv.Columns.Count];

                    for (int i = 0; i != lv.Columns.Count; ++i)
                    {
                        var ci = lv.Columns[i];

                        cw[ci.Index] = ci.Width;
                    }

                    // px starts at the left edge of column 0 in client coordinates, shifted left
                    // by the horizontal scroll position. Example: with widths 100 and 80 and a
                    // scroll of 30, column 0 spans -30..70 and column 1 spans 70..150, so x 90
                    // hits column 1. At x 70 the earlier column wins, because the test is
                    // inclusive.
                    int px = -NativeMethods.GetScrollPos(lv.Handle, Orientation.Horizontal);

                    for (int j = 0; j < cw.Length; j++)
                    {
                        if (pt.X >= px && pt.X <= px + cw[j])
                            return Array.IndexOf(_columns, j) >= 0;

                        px += cw[j];
                    }
                }

                // The result is false to the right of the last column and outside the list view.
                return false;
            }
        }

    }
}
