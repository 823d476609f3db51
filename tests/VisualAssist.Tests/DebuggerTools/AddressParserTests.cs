using DradaVia.VaDebuggerTools.SpotTheSymbol;
using Xunit;

namespace VisualAssist.Tests.DebuggerTools
{
    public class AddressParserTests
    {
        [Fact]
        public void ParsesTheAddressesOfAPastedCallStack()
        {
            // What Debug Text Analysis takes from "app.exe!main+0x1a", "00007ff612345678", "kernel32.dll+1234abcdh".
            Assert.Equal(0x1aul, AddressParser.Parse("0x1a", true));
            Assert.Equal(0x00007ff612345678ul, AddressParser.Parse("00007ff612345678", true));
            Assert.Equal(0x1234abcdul, AddressParser.Parse("1234abcdh", true));
            Assert.Equal(0x00007ff612345678ul, AddressParser.Parse("00007ff6`12345678", true));
            Assert.Null(AddressParser.Parse("main", true));

            // Spot The Symbol: debugger values, decimal unless marked hex.
            Assert.Equal(4096ul, AddressParser.a("4096", false));
            Assert.Equal(0x401000ul, AddressParser.a("0x00401000 {app.exe!main(void)}", false));
            Assert.Null(AddressParser.a("1a", false));
            Assert.Equal("main(void)", AddressParser.d("0x00401000 {app.exe!main(void)}"));
            Assert.Null(AddressParser.d("0x00401000"));
        }
    }
}
