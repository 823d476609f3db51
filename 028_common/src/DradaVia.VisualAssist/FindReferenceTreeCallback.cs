/*
 * Wraps a native callback object so managed code can call into it. The object's first
 * pointer-sized word holds the address of a table of function pointers. The constructor binds
 * eight consecutive slots of that table, in a fixed order, to thiscall delegates. Each public
 * method then forwards its arguments to one slot, passing the stored object address as the hidden
 * first argument.
 */
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist;

public class FindReferenceTreeCallback
{
    /// <summary>
    /// Native object address. It is sent as the this pointer on every call; nothing here allocates
    /// or releases it.
    /// </summary>
    protected readonly nint _this;

    /// <summary>
    /// Each delegate field corresponds to one slot of the native table. The constructor fills them
    /// in this same order.
    /// </summary>
    protected GotoReferenceDelegate _GotoReference;
    protected GetReferenceStringDelegate _GetReferenceString;
    protected ShowContextMenuDelegate _ShowContextMenu;
    protected OnTreeKeyDownDelegate _OnTreeKeyDown;
    protected HideReferenceDelegate _HideReference;
    protected SpecialItemActionDelegate _SpecialItemAction;
    protected OnCountsUpdatedDelegate _OnCountsUpdated;
    protected GetDoHighlightDelegate _GetDoHighlight;

    public FindReferenceTreeCallback(nint callback)
    {
        _this = callback;

        // The index is post-incremented, so slot k is read at byte offset k times the pointer
        // size. On a 64-bit process, _GetReferenceString reads offset 8 and _GetDoHighlight reads
        // offset 56. Reordering these statements would bind methods to the wrong slots.
        var index = 0;
        // The inner read fetches the table address from the object's first word, and the outer
        // read fetches the function pointer stored in that slot.
        _GotoReference = Marshal.GetDelegateForFunctionPointer<GotoReferenceDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _GetReferenceString = Marshal.GetDelegateForFunctionPointer<GetReferenceStringDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _ShowContextMenu = Marshal.GetDelegateForFunctionPointer<ShowContextMenuDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _OnTreeKeyDown = Marshal.GetDelegateForFunctionPointer<OnTreeKeyDownDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _HideReference = Marshal.GetDelegateForFunctionPointer<HideReferenceDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _SpecialItemAction = Marshal.GetDelegateForFunctionPointer<SpecialItemActionDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _OnCountsUpdated = Marshal.GetDelegateForFunctionPointer<OnCountsUpdatedDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
        _GetDoHighlight = Marshal.GetDelegateForFunctionPointer<GetDoHighlightDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(callback, 0), index++ * Marshal.SizeOf<nint>()));
    }

    public bool GotoReference(uint refId, bool is_file_ref)
    {
        return _GotoReference(_this, refId, is_file_ref);
    }

    /// <summary>
    /// The enum is cast to uint for the native call. The returned BSTR is converted to a managed
    /// string by the marshaler.
    /// </summary>
    public string GetReferenceString(uint refId, FindReferenceStringType type)
    {
        return _GetReferenceString(_this, refId, (uint)type);
    }

    public bool ShowContextMenu(bool has_selection, int tree_levels)
    {
        return _ShowContextMenu(_this, has_selection, tree_levels);
    }

    public bool OnTreeKeyDown(int key)
    {
        return _OnTreeKeyDown(_this, key);
    }

    /// <summary>
    /// When called with no arguments, this passes uint.MaxValue and two zeros straight through.
    /// Nothing here interprets those values.
    /// </summary>
    public bool HideReference(uint refId = uint.MaxValue, int mRefNodesRemoved = 0, int mFileNodesRemoved = 0)
    {
        return _HideReference(_this, refId, mRefNodesRemoved, mFileNodesRemoved);
    }

    public void SpecialItemAction(int type)
    {
        _SpecialItemAction(_this, type);
    }

    public void OnCountsUpdated(int total_items_count, int total_filtered_out_items_count)
    {
        _OnCountsUpdated(_this, total_items_count, total_filtered_out_items_count);
    }

    public bool GetDoHighlight()
    {
        return _GetDoHighlight(_this);
    }

    /// <summary>
    /// With ThisCall, the first parameter is passed as the native this pointer. A bool return or
    /// parameter uses the default four-byte Win32 BOOL marshaling.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate bool GetDoHighlightDelegate(nint _this);

    /// <summary>
    /// The BStr attribute makes the native return value a BSTR rather than an ANSI or wide string
    /// pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    protected delegate string GetReferenceStringDelegate(nint _this, uint refId, uint type);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate bool GotoReferenceDelegate(nint _this, uint refId, bool is_file_ref);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate bool HideReferenceDelegate(nint _this, uint refId, int mRefNodesRemoved, int mFileNodesRemoved);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate void OnCountsUpdatedDelegate(nint _this, int total_items_count,
        int total_filtered_out_items_count);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate bool OnTreeKeyDownDelegate(nint _this, int key);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate bool ShowContextMenuDelegate(nint _this, bool has_selection, int tree_levels);

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    protected delegate void SpecialItemActionDelegate(nint _this, int type);
}
