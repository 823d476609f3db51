/*
 * Dictionary mapping each IVsTextView to one native pointer, so a view holds at most one entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.Interop
{
    internal class MiniHelpMap : Dictionary<IVsTextView, IntPtr>
    {
        public MiniHelpMap()
        {
        }
    }
}
