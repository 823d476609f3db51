namespace VaManagedComLib
{
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;


    [ComImport]
    [Guid("97E3C51C-046D-4A4A-B549-EFDF525098C0")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVaDebuggerToolService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        void AddStepFilter([In, MarshalAs(UnmanagedType.LPWStr)] string language, [In, MarshalAs(UnmanagedType.LPWStr)] string definitions, [In] int skip_enabled);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        void BeginUpdateStepFilter();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        void EndUpdateStepFilter();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        void InstallPatches();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        int StepFilterIsEnabled();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        int RoamingSolutionConfig();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        void EndDebugSession();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        int VaIsEnabled();
    }
}
