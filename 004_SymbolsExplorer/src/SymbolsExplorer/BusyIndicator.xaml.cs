/*
 * Code-behind for a XAML user control; the constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    public partial class BusyIndicator : UserControl
    {
        public BusyIndicator()
        {
            InitializeComponent();
        }
    }
}
