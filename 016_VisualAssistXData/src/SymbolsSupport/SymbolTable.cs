/*
 * Holds the state of one symbol load; only SymbolsByName is created at construction, so Files is
 * null until something assigns it.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Collections.Generic;

    internal class SymbolTable
    {
        internal LoadFlags Options;
        internal string ImagePath;
        internal string SymbolPath;
        internal LinkedList<DradaVia.PdbSymbolServer.File> Files;
        internal readonly Dictionary<string, DradaVia.PdbSymbolServer.Symbol> SymbolsByName = new Dictionary<string, DradaVia.PdbSymbolServer.Symbol>();

        /// <summary>
        /// Bit flags, so one load may carry both Primary and Secondary.
        /// </summary>
        [Flags]
        internal enum LoadFlags : uint
        {
            Primary = 1,
            Secondary = 2
        }
    }
}
