/*
 * Defines the serializable result of a symbol lookup, a symbol array plus nullable image base,
 * size and managed flag that may be left unset, and the shared constants for reaching the server
 * over its named pipe.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [Serializable, XmlInclude(typeof(Symbol)), KnownType(typeof(Symbol))]
    public class Symbols
    {
        [DataMember]
        public Symbol[] symbols;

        [DataMember]
        public ulong? image_base_address;

        [DataMember]
        public ulong? image_size;

        [DataMember]
        public bool? is_managed;
    }

    public static class SymbolsServerConstants
    {
        /// <summary>
        /// Ten retries spaced 500 ms apart span about five seconds.
        /// </summary>
        public const int connect_retries = 0x0a;
        public const int connect_retry_pause_ms = 500;
        public const ulong size_after_last_symbol = 65536L;
        public static readonly string symbolsserver_pipe_name_base = "net.pipe://localhost/TelvoVan/VaPdbSymbolServer_";
        public static readonly string symbolsserver_exe = "VaPdbSymbolServer64.exe";
        public static readonly string imports_label = "Imports: ";
        public static readonly string unit_none = "none";
    }
}
