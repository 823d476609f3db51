using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.Interop
{
    public class CheckerInfo
    {
        public string Name = string.Empty;
        public Dictionary<string, string> Options = new Dictionary<string, string>();
    }
}
