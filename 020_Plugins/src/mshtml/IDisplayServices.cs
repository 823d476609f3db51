/*
 * Declares COM interop types for the MSHTML engine, so managed code can convert a rectangle
 * between an element's coordinate systems and read or set an element's scroll size and offset.
 * TypeIdentifier marks each type as an embedded equivalent of the interop type with the same GUID
 * and name.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace mshtml
{
	[Guid("3050F69D-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeIdentifier]
	[ComImport()]
	public interface IDisplayServices
	{
		/// <summary>
		/// The rectangle is passed by reference and rewritten in place, so the caller reads the
		/// converted coordinates from the same tagRECT after the call.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void TransformRect([In, Out] ref tagRECT pRect, [In] _COORD_SYSTEM eSource, [In] _COORD_SYSTEM eDestination, [In, MarshalAs(UnmanagedType.Interface)] IHTMLElement pIElement);
	}

	/// <summary>
	/// Sequential layout with 4-byte packing keeps the four 32-bit fields in left, top, right,
	/// bottom order, as the native rectangle expects.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	[TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml.tagRECT")]
	public struct tagRECT
	{
		public Int32 left;
		public Int32 top;
		public Int32 right;
		public Int32 bottom;
	}

	[TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml._COORD_SYSTEM")]
	public enum _COORD_SYSTEM
	{
		COORD_SYSTEM_GLOBAL = 0,
		COORD_SYSTEM_PARENT = 1,
		COORD_SYSTEM_CONTAINER = 2,
		COORD_SYSTEM_CONTENT = 3,
		COORD_SYSTEM_FRAME = 4,
		COORD_SYSTEM_Max = 2147483647,
	}
	[Guid("3050F434-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier()]
	[ComImport()]
	public interface IHTMLElement2
	{
		/// <summary>
		/// Members are called through these dispatch IDs, so each must match the native one.
		/// </summary>
		[DispId(-2147417055)]
		int scrollHeight { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417055)]get; }

		[DispId(-2147417054)]
		int scrollWidth { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417054)]get; }

		[DispId(-2147417053)]
		int scrollTop { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417053)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417053)][param: In]set; }

		[DispId(-2147417052)]
		int scrollLeft { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417052)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417052)][param: In]set; }

	}

	[Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier()]
	[ComImport()]
	public interface IHTMLElement
	{
	}
}
