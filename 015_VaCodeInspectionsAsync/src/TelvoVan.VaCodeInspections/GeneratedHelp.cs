/*
 * Declares two plain field-only types nested in a partial class: one holds a named entry with its
 * help text, the other maps one name to another; both carry a fix-availability flag.
 */
using System.Linq;

namespace TelvoVan.VaCodeInspections
{
    partial class GeneratedHelp
    {
        public class Checker
        {
            public string name;
            public bool offers_fixes;
            public string help;
        }
        public class Alias
        {
            public string from;
            public string to;
            public bool offers_fixes;
        }
    }
}
