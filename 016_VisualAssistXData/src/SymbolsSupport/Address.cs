/*
 * Holds a symbol location as an RVA plus a segment:offset pair; the absolute address and its
 * string use only the RVA, while ToString shows all three.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;

    [Serializable]
    public struct Address
    {
        public uint rva;
        public uint seg;
        public uint offset;
        public override string ToString()
        {
            return string.Format("[{0:x8}][{1:x4}:{2:x8}]", this.rva, this.seg, this.offset);
        }
        public string absolute_address_string
        {
            get
            {
                return string.Format("0x{0:x8}", this.rva);
            }
        }
        public ulong absolute_address
        {
            get
            {
                return this.rva;
            }
        }
        /// <summary>
        /// Adds offset to the RVA: rva 0x1000 plus 0x20 gives "0x00001020".
        /// </summary>
        public string offset_address_string(ulong offset)
        {
            return string.Format("0x{0:x8}", this.absolute_address + offset);
        }
    }
}
