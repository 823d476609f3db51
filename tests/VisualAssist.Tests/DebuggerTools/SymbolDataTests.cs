using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DradaVia.PdbSymbolServer;
using Xunit;

namespace VisualAssist.Tests.DebuggerTools
{
    public class SymbolDataTests
    {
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
            var import = symbols.symbols.First(s => s is ImportSymbol && s.name == "_CorDllMain" && s.unitname == SymbolsServerConstants.imports_label + "mscoree.dll");

            // FindAddresses answers over WCF (DataContractSerializer): subclasses travel as Symbol.
            var result = new List<Tuple<string, Symbol, ulong>> { Tuple.Create("#@#0#@#", import, 0x12b0ul) };
            var dcs = new DataContractSerializer(result.GetType());
            stream = new MemoryStream();
            dcs.WriteObject(stream, result);
            stream.Position = 0;
            var got = (List<Tuple<string, Symbol, ulong>>)dcs.ReadObject(stream);
            Assert.Equal(import.address.rva, Assert.IsType<ImportSymbol>(got[0].Item2).address.rva);
        }
    }
}
