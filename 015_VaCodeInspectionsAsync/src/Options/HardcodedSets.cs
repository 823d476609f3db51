/*
 * Bit flags for hardcoded sets, which can be combined with bitwise OR.
 */
using System;

namespace TelvoVan.VaCodeInspections
{
    [Flags]
    public enum HardcodedSets
    {
        /// <summary>
        /// Zero, so a value with no flags set equals None.
        /// </summary>
        None = 0,
        VADefault = 1,
        SafeCpp = 2
    }
}
