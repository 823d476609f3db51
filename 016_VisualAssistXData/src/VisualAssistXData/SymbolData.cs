/*
 * Defines the base symbol type with a name, address and unit name; the attributes register each
 * derived type so XML and data-contract serializers can round-trip them through a Symbol
 * reference.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [Serializable, XmlInclude(typeof(ImportSymbol)), KnownType(typeof(DuplicatedSymbol)), KnownType(typeof(Thunk)), KnownType(typeof(UndecoratedSymbol)), KnownType(typeof(PublicSymbol)), KnownType(typeof(ExportSymbol)), KnownType(typeof(ImportSymbol)), KnownType(typeof(Data)), KnownType(typeof(File))]
    [XmlInclude(typeof(ExportSymbol)), XmlInclude(typeof(Function)), XmlInclude(typeof(File)), KnownType(typeof(Function)), XmlInclude(typeof(Data)), XmlInclude(typeof(DuplicatedSymbol)), XmlInclude(typeof(Thunk)), XmlInclude(typeof(UndecoratedSymbol)), XmlInclude(typeof(PublicSymbol))]
    public class Symbol
    {
        public string name;
        public Address address;
        /// <summary>
        /// The display and sort caches are NonSerialized, so binary serialization skips them.
        /// </summary>
        [NonSerialized]
        public object display_name_cache;
        [NonSerialized]
        public string sort_name;
        public string unitname;
    }
}
