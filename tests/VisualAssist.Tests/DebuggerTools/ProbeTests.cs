using System;
using DradaVia.VaDebuggerTools.SpotTheSymbol;
using DradaVia.VaDebuggerTools.SymbolsExplorer;
using Xunit;

namespace VisualAssist.Tests.DebuggerTools
{
    public class ProbeTests
    {
        [Fact] public void P1() { Assert.Equal(26ul, AddressParser.Parse("0x1a", true)); }
        [Fact] public void P2() { Assert.Single(Browse.FilterByText("a", new[] { "xa", "b" }, x => x)); }
        [Fact] public void P3() { Assert.Equal(26ul, ExploreControl.ParseBaseAddress("0x1a")); }
    }
}
