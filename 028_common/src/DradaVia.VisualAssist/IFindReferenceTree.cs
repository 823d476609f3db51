/*
 * Declares a COM interface through which managed code drives a native tree of reference results,
 * plus the enum it uses for collapsed-state modes and actions, and a generic contract for managed
 * tree nodes. CreateTree takes a parent handle, a callback pointer and bounds; the other calls
 * pass text, image indices, reference ids or flags to the native side.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// With ComImport over IUnknown, member order defines the vtable slots, so reordering,
	/// inserting or removing methods breaks calls into the native object.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("7DA6B339-05C7-4DCB-B3AF-A6F317929124")]
	public interface IFindReferenceTree
	{
		/// <summary>
		/// PreserveSig hands back the native return value as is, with no HRESULT-to-exception
		/// conversion.
		/// </summary>
		[PreserveSig]
		IntPtr CreateTree(IntPtr parent, IntPtr callback, int x, int y, int width, int height);

		[PreserveSig]
		void DestroyTree();

		[PreserveSig]
		void SetFocus();

		[PreserveSig]
		void GoToSelectedItem();
	
		[PreserveSig]
		void RemoveAllItems();

		[PreserveSig]
		void RemoveSelectedItem();

		[PreserveSig]
		void EnableToolTips(bool enable);

		/// <summary>
		/// The marshaller turns the returned BSTR into a string and frees the native BSTR.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.BStr)]
		string CopyText(bool start_with_selected_item);

		[PreserveSig]
		void ExpandOrCollapseNodes(bool expand, bool only_file_nodes);
		
		/// <summary>
		/// U4 matches the enum's uint base, so the value crosses as a 4-byte unsigned integer.
		/// </summary>
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.U4)]
		MaintainCollapsedStateConstant GetMaintainCollapsedStateMode();

		[PreserveSig]
		bool HasMaintainCollapsedState();

		[PreserveSig]
		void DoMaintainCollapsedStateAction([In, MarshalAs(UnmanagedType.U4)] MaintainCollapsedStateConstant action);

		[PreserveSig]
		void SetFilter([In, MarshalAs(UnmanagedType.LPWStr)] string filter, bool highlight_filter_keywords, bool delayed);

		[PreserveSig]
		void OnFilterReturnKeyPressed();

		[PreserveSig]
		string[] GetFilterHistory();

		[PreserveSig]
		void ClearFilterHistory();

		[PreserveSig]
		void OnColoringSettingsChanged();

		[PreserveSig]
		void AddReference([In, MarshalAs(UnmanagedType.LPWStr)] string text, int image, int selected_image, bool set_parent_state, uint refid, bool is_findref_start_position);
		
		[PreserveSig]
		void AddFileReference([In, MarshalAs(UnmanagedType.LPWStr)] string text, int image, int selected_image, uint refid);

		[PreserveSig]
		void AddProjectGroup([In, MarshalAs(UnmanagedType.LPWStr)] string text, int image, int selected_image, uint refid);

		[PreserveSig]
		void AddSearchSolutionNode([In, MarshalAs(UnmanagedType.LPWStr)] string text, int image, int selected_image);

		[PreserveSig]
		void OnSearchBegin();

		[PreserveSig]
		void OnSearchComplete();

		[PreserveSig]
		void GotoNextItem();

		[PreserveSig]
		void GotoPreviousItem();

		[PreserveSig]
		void ShowSplitView([In, MarshalAs(UnmanagedType.LPWStr)] string llmResult);

		[PreserveSig]
		void HideSplitView();

		/// <summary>
		/// The int result comes back unconverted, and whether the pattern matched is reported
		/// separately through found.
		/// </summary>
		[PreserveSig]
		int FindInCurrentDocument([MarshalAs(UnmanagedType.BStr)] string pattern, bool useRegex, out bool found);
	}

	/// <summary>
	/// Values are fixed explicitly because they cross to native code as U4, both as returned modes
	/// and as passed actions.
	/// </summary>
	public enum MaintainCollapsedStateConstant : uint
	{
		mode_disabled = 0,
		mode_enabled_continuous = 1,
		mode_enabled_manual = 2,
		update = 3,
		clear = 4,
		apply = 5
	};

	public interface IChildren<T>
	{
		ObservableCollection<T> Children { get; } 
		int GhostChildrenCount { get; set; }
		/// <summary>
		/// Typed as IChildren&lt;T&gt;, so a node can walk upward without knowing its parent's
		/// concrete class.
		/// </summary>
		IChildren<T> Parent { get; set; }
		FindReferenceTreeItemType Type { get; }
		bool IsFilteredOut { get; set; }
		int FilteredOutChildrenCount { get; set; }

		bool IsReference { get; }
		void RefreshFilter();
	}
}
