[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("VisualAssist.Tests")]

namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Xml.Serialization;

    // The service VaPdbSymbolServer64.exe hosts (Program.cs); SymbolsExplorer is its client.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class PdbSymbolServerImpl : IPdbSymbolsServer
    {
        private string symbols_directories;
        private Tuple<string, bool> serialized_key;
        private byte[] serialized;

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        public void CheckServiceConnection()
        {
        }

        public void CloseConsoleWindow()
        {
            FreeConsole();
        }

        public void Shutdown()
        {
            SymbolServerHost.SignalShutdown();
        }

        public void SetSymbolsDirectories(string directories)
        {
            symbols_directories = directories;
        }

        public byte[] GetAllSymbols(string pdb, bool usepdb, uint chunk_index, uint chunk_size)
        {
            lock (this)
            {
                var key = Tuple.Create(pdb, usepdb);
                if (chunk_index == 0 || !key.Equals(serialized_key))
                {
                    var stream = new MemoryStream();
                    new XmlSerializer(typeof(Symbols)).Serialize(stream, PdbReader.Load(pdb, usepdb, symbols_directories));
                    serialized = stream.ToArray();
                    serialized_key = key;
                }
                long start = Math.Min((long)chunk_index * chunk_size, serialized.Length);
                var chunk = new byte[Math.Min(chunk_size, serialized.Length - start)];
                Array.Copy(serialized, start, chunk, 0, chunk.Length);
                return chunk;
            }
        }

        public ulong? GetImageBaseAddress(string pe)
        {
            return PdbReader.GetImageBase(pe);
        }

        // Per module: each (key, rva, function) gives (key, symbol at or before the rva, rva); past the last symbol only size_after_last_symbol bytes count; an rva given with a
        // function name counts from that function.
        public List<Tuple<string, Symbol, ulong>> FindAddresses(Dictionary<Tuple<string, bool?>, List<Tuple<string, ulong, string>>> addresses)
        {
            var found = new List<Tuple<string, Symbol, ulong>>();
            foreach (var module in addresses)
            {
                Symbols symbols = PdbReader.Load(module.Key.Item1, module.Key.Item2 ?? true, symbols_directories);
                var table = new SymbolTable();
                foreach (Symbol s in symbols.symbols)
                    table.SymbolsByName[s.name] = s;
                var sorted = symbols.symbols.Where(s => !(s is ImportSymbol)).OrderBy(s => s.address.absolute_address).ToArray();
                foreach (var a in module.Value)
                {
                    ulong rva = a.Item2;
                    if (a.Item3 != null && table.SymbolsByName.TryGetValue(a.Item3, out Symbol func))
                        rva += func.address.absolute_address;
                    int i = Array.FindLastIndex(sorted, s => s.address.absolute_address <= rva);
                    Symbol hit = i < 0 ? null : sorted[i];
                    if (hit != null && (i < sorted.Length - 1 || rva - hit.address.absolute_address < SymbolsServerConstants.size_after_last_symbol))
                        found.Add(Tuple.Create(a.Item1, hit, rva));
                }
            }
            return found;
        }
    }
}
