/*
 * Defines a duplicated-symbol base that carries a reference count outside serialization, an export
 * marker type, and a function type holding source, calling convention, access, parameters and
 * flags.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;

    [Serializable]
    public class DuplicatedSymbol : Symbol
    {
        /// <summary>
        /// Info is not serialized and has no initializer, so a deserialized copy has it null.
        /// </summary>
        [NonSerialized]
        internal DuplicateSymbolInfo Info;

        internal class DuplicateSymbolInfo
        {
            public int ReferenceCount = 1;
        }

        /// <summary>
        /// Exception that carries the duplicated symbol in its Symbol field.
        /// </summary>
        internal class DuplicateSymbolException : Exception
        {
            public DuplicatedSymbol Symbol;
        }
    }

    [Serializable]
    public class ExportSymbol : Symbol
    {
    }

    [Serializable]
    public class Function : SizedUndecoratedSymbol
    {
        public Flags flags;
        public string source_filename;
        public CV_call_e calling_convention;
        public CV_access_e access;
        public string @params;

        /// <summary>
        /// Each value is a distinct power of two, so flags combine; is_inline | has_eh is 0x140.
        /// </summary>
        [Flags]
        public enum Flags : uint
        {
            is_constructor = 1,
            is_constructor_virtual_base = 2,
            has_alloca = 4,
            has_setjmp = 8,
            has_longjmp = 0x10,
            has_inlasm = 0x20,
            has_eh = 0x40,
            has_eha = 0x80,
            is_inline = 0x100,
            has_seh = 0x200,
            is_sdl = 0x400,
            is_naked = 0x800,
            has_gschecks = 0x1000,
            has_strict_gschecks = 0x2000,
            is_safebuffers = 0x4000,
            no_stack_ordering = 0x8000,
            has_managed_code = 0x10000,
            is_virtual = 0x20000,
            is_compiler_generated = 0x40000
        }
    }
}
