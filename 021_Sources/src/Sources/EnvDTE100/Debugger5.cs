namespace EnvDTE100
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("C8BBAA3A-7E99-4630-942C-570F085141EB")]
    [TypeIdentifier]
    public interface Debugger5 : EnvDTE90a.Debugger4
    {
        void ReservedSlot11();
        [DispId(100)]
        EnvDTE.Breakpoints Breakpoints { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(100)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        void ReservedSlot37();
        [DispId(4102)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ImportBreakpoints([In, MarshalAs(UnmanagedType.BStr)] string FileName);
    }
}
