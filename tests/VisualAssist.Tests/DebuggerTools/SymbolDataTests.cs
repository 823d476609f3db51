using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DradaVia.PdbSymbolServer;
using Xunit;

namespace VisualAssist.Tests.DebuggerTools
{
    public class SymbolDataTests
    {
        [Fact]
        public void SymbolsRoundTripThroughXmlAndWcfContracts()
        {
            var f = new Function { name = "f", address = new Address { rva = 0x12ab, seg = 1, offset = 0x2ab }, unitname = "a.cpp", length = 9,
                flags = Function.Flags.is_inline | Function.Flags.has_eh, calling_convention = CV_call_e.CV_CALL_THISCALL, access = CV_access_e.CV_protected };
            var input = new Symbols { symbols = new Symbol[] { f, new Thunk { target_address = new Address { rva = 7 } },
                new Data { location = Data.Location.TLS }, new ImportSymbol { name = "i" }, new PublicSymbol { length = 3 } }, image_base_address = 0x10000000 };
            var xs = new XmlSerializer(typeof(Symbols));
            var stream = new MemoryStream();
            xs.Serialize(stream, input);
            stream.Position = 0;
            var back = (Symbols)xs.Deserialize(stream);
            var g = Assert.IsType<Function>(back.symbols[0]);
            Assert.Equal((f.name, f.unitname, f.length, f.flags, f.calling_convention, f.access, 0x2abu), (g.name, g.unitname, g.length, g.flags, g.calling_convention, g.access, g.address.offset));
            Assert.Equal(7u, Assert.IsType<Thunk>(back.symbols[1]).target_address.rva);
            Assert.Equal(Data.Location.TLS, Assert.IsType<Data>(back.symbols[2]).location);
            Assert.IsType<ImportSymbol>(back.symbols[3]);
            Assert.Equal(3ul, Assert.IsType<PublicSymbol>(back.symbols[4]).length);
            Assert.Equal(0x10000000ul, back.image_base_address);

            // FindAddresses answers over WCF (DataContractSerializer): subclasses travel as Symbol.
            var result = new List<Tuple<string, Symbol, ulong>> { Tuple.Create("#@#0#@#", (Symbol)f, 0x12b0ul) };
            var dcs = new DataContractSerializer(result.GetType());
            stream = new MemoryStream();
            dcs.WriteObject(stream, result);
            stream.Position = 0;
            var got = (List<Tuple<string, Symbol, ulong>>)dcs.ReadObject(stream);
            Assert.Equal(CV_call_e.CV_CALL_THISCALL, Assert.IsType<Function>(got[0].Item2).calling_convention);

            Assert.Equal("[000012ab][0001:000002ab]", f.address.ToString());
            Assert.Equal("0x000012ab", f.address.absolute_address_string);
            Assert.Equal("0x000012bb", f.address.offset_address_string(0x10));
        }

        [Fact]
        public void ServerHandsOutAllSymbolsInChunks()
        {
            var server = new PdbSymbolServerImpl();
            string pe = typeof(Symbol).Assembly.Location;
            var stream = new MemoryStream();
            for (uint n = 0; ; ++n) // as SymbolsExplorer.GetAllSymbols reads them
            {
                var chunk = server.GetAllSymbols(pe, true, n, 100);
                stream.Write(chunk, 0, chunk.Length);
                if (chunk.Length != 100) break;
            }
            stream.Position = 0;
            var symbols = (Symbols)new XmlSerializer(typeof(Symbols)).Deserialize(stream);
            Assert.True(symbols.is_managed);
            Assert.Equal(server.GetImageBaseAddress(pe), symbols.image_base_address);
            Assert.Contains(symbols.symbols, s => s is ImportSymbol && s.name == "_CorDllMain" && s.unitname == SymbolsServerConstants.imports_label + "mscoree.dll");
        }
    }
}
