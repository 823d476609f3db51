/*
 * Gives GeneratedHelp a public parameterless constructor that runs no setup.
 */
using System.Windows.Forms;

namespace TelvoVan.VaCodeInspections
{
    internal partial class GeneratedHelp
    {
        public GeneratedHelp()
        {
        }
    }
}
