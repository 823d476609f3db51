/*
 * Declares embedded COM interop types for the VC project engine: an interface whose Events getter
 * returns the engine's event source as an IDispatch object, and two delegate shapes for item
 * property change notifications.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    /// <summary>
    /// ComImport with TypeIdentifier makes this a local equivalent type, which the runtime unifies
    /// with any interface carrying this GUID.
    /// </summary>
    [Guid("805DB980-6773-4F10-8706-F481450963DA")]
    [ComImport]
    [TypeIdentifier]
    public interface VCProjectEngine
    {
        [DispId(0xe0)]
        object Events
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0xe0)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    /// <summary>
    /// The runtime matches these delegates for equivalence by this scope GUID and full name, so
    /// both strings must stay exactly as written.
    /// </summary>
    [TypeIdentifier("59A9ABBD-B8EF-4262-9A2A-9D043EE8752C", "Microsoft.VisualStudio.VCProjectEngine._dispVCProjectEngineEvents_ItemPropertyChange2EventHandler")]
    public delegate void _dispVCProjectEngineEvents_ItemPropertyChange2EventHandler([MarshalAs(UnmanagedType.IDispatch)] object Item, [MarshalAs(UnmanagedType.BStr)] string strPropertySheet, [MarshalAs(UnmanagedType.BStr)] string strItemType, [MarshalAs(UnmanagedType.BStr)] string PropertyName);

    [TypeIdentifier("59A9ABBD-B8EF-4262-9A2A-9D043EE8752C", "Microsoft.VisualStudio.VCProjectEngine._dispVCProjectEngineEvents_ItemPropertyChangeEventHandler")]
    public delegate void _dispVCProjectEngineEvents_ItemPropertyChangeEventHandler([MarshalAs(UnmanagedType.IDispatch), In] object Item, [MarshalAs(UnmanagedType.IDispatch), In] object Tool, [In] int propertyID);
}
