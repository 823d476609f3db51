// Stands in for the native PDB reader of VaPdbSymbolServer64 (DIA msdia140 / dbghelp), which no served package provides.
// It reads what the image itself holds: base, size, CLR header, exports and imports. A .pdb is read through the
// image of the same name beside it (or on the symbol paths); PDB-only symbols (functions, data, units) are not read.
namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal class PdbReader
    {
        private readonly byte[] d;
        private readonly int sections, section_count, dirs;
        private readonly bool pe64;

        private PdbReader(byte[] data)
        {
            d = data;
            int pe = I32(0x3c);
            if (U16(0) != 0x5a4d || I32(pe) != 0x4550) throw new InvalidDataException("Not a PE image");
            section_count = U16(pe + 6);
            int opt = pe + 24;
            pe64 = U16(opt) == 0x20b;
            sections = opt + U16(pe + 20);
            dirs = opt + (pe64 ? 112 : 96);
            ImageBase = pe64 ? BitConverter.ToUInt64(d, opt + 24) : (ulong)(uint)I32(opt + 28);
            ImageSize = (uint)I32(opt + 56);
        }

        public readonly ulong ImageBase;
        public readonly uint ImageSize;

        public static ulong? GetImageBase(string pe)
        {
            return new PdbReader(System.IO.File.ReadAllBytes(FindImage(pe, null))).ImageBase;
        }

        public static Symbols Load(string path, bool usepdb, string symbol_paths)
        {
            var r = new PdbReader(System.IO.File.ReadAllBytes(FindImage(path, symbol_paths)));
            var list = new List<Symbol>();
            r.ReadExports(list);
            r.ReadImports(list);
            return new Symbols { symbols = list.ToArray(), image_base_address = r.ImageBase, image_size = r.ImageSize, is_managed = r.Dir(14, out _) != 0 };
        }

        private static string FindImage(string path, string symbol_paths)
        {
            if (!path.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) return path;
            var dirs = new List<string> { Path.GetDirectoryName(path) };
            if (symbol_paths != null) dirs.AddRange(symbol_paths.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            string name = Path.GetFileNameWithoutExtension(path);
            foreach (string dir in dirs)
                foreach (string ext in new[] { ".dll", ".exe" })
                {
                    string f = Path.Combine(dir, name + ext);
                    if (System.IO.File.Exists(f)) return f;
                }
            throw new FileNotFoundException("No image beside the PDB", path);
        }

        private void ReadExports(List<Symbol> list)
        {
            int dir = Dir(0, out _);
            if (dir == 0) return;
            int e = Offset(dir);
            int count = I32(e + 24), names = Offset(I32(e + 32)), ordinals = Offset(I32(e + 36)), functions = Offset(I32(e + 28));
            for (int i = 0; i < count; ++i)
            {
                uint rva = (uint)I32(functions + 4 * U16(ordinals + 2 * i));
                list.Add(new ExportSymbol { name = Str(Offset(I32(names + 4 * i))), address = Addr(rva), unitname = SymbolsServerConstants.unit_none });
            }
        }

        private void ReadImports(List<Symbol> list)
        {
            int dir = Dir(1, out _);
            if (dir == 0) return;
            int size = pe64 ? 8 : 4;
            for (int desc = Offset(dir); I32(desc + 12) != 0; desc += 20)
            {
                string unit = SymbolsServerConstants.imports_label + Str(Offset(I32(desc + 12)));
                int iat = I32(desc + 16), lookup = I32(desc) != 0 ? I32(desc) : iat;
                for (int i = 0; ; ++i)
                {
                    int t = Offset(lookup + i * size);
                    ulong entry = pe64 ? BitConverter.ToUInt64(d, t) : (uint)I32(t);
                    if (entry == 0) break;
                    bool ordinal = (entry >> (size * 8 - 1)) != 0;
                    string name = ordinal ? "#" + (entry & 0xffff) : Str(Offset((int)entry) + 2);
                    list.Add(new ImportSymbol { name = name, address = Addr((uint)(iat + i * size)), unitname = unit });
                }
            }
        }

        private int Dir(int index, out int size)
        {
            size = I32(dirs + 8 * index + 4);
            return I32(dirs + 8 * index);
        }

        private Address Addr(uint rva)
        {
            for (int s = 0; s < section_count; ++s)
            {
                uint va = (uint)I32(sections + 40 * s + 12), vsize = (uint)I32(sections + 40 * s + 8);
                if (rva >= va && rva < va + Math.Max(vsize, 1)) return new Address { rva = rva, seg = (uint)s + 1, offset = rva - va };
            }
            return new Address { rva = rva };
        }

        private int Offset(int rva)
        {
            for (int s = 0; s < section_count; ++s)
            {
                int h = sections + 40 * s, va = I32(h + 12), raw = I32(h + 16);
                if (rva >= va && rva < va + Math.Max(I32(h + 8), raw)) return rva - va + I32(h + 20);
            }
            return rva;
        }

        private string Str(int at)
        {
            int end = Array.IndexOf(d, (byte)0, at);
            return Encoding.ASCII.GetString(d, at, end - at);
        }

        private int I32(int at) { return BitConverter.ToInt32(d, at); }
        private int U16(int at) { return BitConverter.ToUInt16(d, at); }
    }
}
