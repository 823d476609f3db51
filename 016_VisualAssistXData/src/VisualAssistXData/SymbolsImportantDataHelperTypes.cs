/*
 * Defines the remaining symbol subtypes as a chain: undecorated symbols extend the duplicated
 * base, sized ones add a length, and public symbols and data build on that; thunks add a target
 * address, while imports and source files stand apart.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;

    [Serializable]
    public class Thunk : DuplicatedSymbol
    {
        public Address target_address;
    }

    [Serializable]
    public class UndecoratedSymbol : DuplicatedSymbol
    {
        public string undecorated_name;
    }

    [Serializable]
    public class SizedUndecoratedSymbol : UndecoratedSymbol
    {
        public ulong length;
    }

    [Serializable]
    public class PublicSymbol : SizedUndecoratedSymbol
    {
    }

    [Serializable]
    public class ImportSymbol : Symbol
    {
    }

    [Serializable]
    public class Data : SizedUndecoratedSymbol
    {
        public string kind;
        public Location location;
        public string type;

        /// <summary>
        /// Flags enum, so Const | TLS is 3, and None is zero.
        /// </summary>
        [Flags]
        public enum Location : uint
        {
            None,
            Const = 1,
            TLS = 2
        }
    }

    [Serializable]
    public class File
    {
        public string filename;
        public ChecksumType checksum_type;
        public byte[] checksum;

        public enum ChecksumType
        {
            None,
            MD5,
            SHA1
        }
    }
}
