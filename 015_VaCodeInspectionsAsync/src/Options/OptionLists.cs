using System;

namespace TelvoVan.VaCodeInspections
{
    [Flags]
    internal enum HardcodedSets
    {
        None = 0,
        VADefault = 1,
        SafeCpp = 2
    }
}
