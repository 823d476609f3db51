using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;

using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;

using EnvDTE80;
using EnvDTE;

using VaWPFTheming.ThreadSafe;

using Microsoft.Win32;


namespace DradaVia.SourceLinks
{
	internal static class SourceLinkUtil
	{
		#region Members
		private static string s_root;

		internal static readonly string	SourceLinksFolder	= Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "SourceLinks");
		internal static readonly Regex	MacroPattern	= new Regex(@"[$][(](\w+)[)]", RegexOptions.Compiled);

		private static RegistryKey m_baseKey = Registry.CurrentUser;
		#endregion


		#region class NativeMethods2
		internal class NativeMethods2
		{
			#region Native Windows Platform Methods
			[DllImport( "kernel32.dll" )]
			internal extern static void OutputDebugString( string lpOutputString );

			[DllImport( "user32.dll" )]
			internal extern static IntPtr GetActiveWindow();

			[DllImport ("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
			public static extern IntPtr ILCreateFromPathW (string pszPath);

			[DllImport ("shell32.dll", ExactSpelling = true)]
			public static extern int SHOpenFolderAndSelectItems (IntPtr pidlFolder, uint cidl, IntPtr apidl, uint dwFlags);

			[DllImport ("shell32.dll", ExactSpelling = true)]
			public static extern void ILFree (IntPtr pidl);
			#endregion
		}
		#endregion


		#region class WindowHandleProvider
		internal class WindowHandleProvider : System.Windows.Forms.IWin32Window
		{
			#region Properties
			public IntPtr Handle
			{
				get
				{
					IntPtr handle = NativeMethods2.GetActiveWindow();
					if (handle == IntPtr.Zero)
						handle = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;	// main app window
					return handle;
				}
			}
			#endregion
		}
		#endregion


		#region class LazyPathParts
		internal class LazyPathParts
		{
			#region Members
			private string	currentValue;
			private string	dir;
			private string	extension;
			private string	filenameWithoutExtension;
			private Func<string>	getValueFunc;
			#endregion


			#region Constructor
			public LazyPathParts( Func<string> get_value_func )
			{
				this.getValueFunc	= get_value_func;
			}
			#endregion


			#region Member Functions
			private void		Initialize()		{ if (getValueFunc != null) { this.currentValue = getValueFunc(); getValueFunc = null; if (string.IsNullOrWhiteSpace(currentValue)) currentValue = null; } }

			public string		GetPath(     string defaultValue = null ) { Initialize();                                                                  return  currentValue                                                 ?? defaultValue; }
			public string		GetDirectory(string defaultValue = null ) { Initialize(); if (string.IsNullOrEmpty(currentValue)) return defaultValue; if (string.IsNullOrEmpty(dir))                           dir = Path.GetDirectoryName          (currentValue); return  dir                           ?? defaultValue; }
			public string		GetFileName( string defaultValue = null ) { Initialize(); if (string.IsNullOrEmpty(currentValue)) return defaultValue; if (string.IsNullOrEmpty(filenameWithoutExtension))  filenameWithoutExtension = Path.GetFileNameWithoutExtension(currentValue); return  filenameWithoutExtension ?? defaultValue; }
			public string		GetExtension(string defaultValue = null ) { Initialize(); if (string.IsNullOrEmpty(currentValue)) return defaultValue; if (string.IsNullOrEmpty(extension)        )           extension         = Path.GetExtension                (currentValue); return  extension         ?? defaultValue; }
			#endregion
		}
		#endregion


		#region class PathComparer
		public class PathComparer : IEqualityComparer<string>
		{
			#region Members
			private bool  m_ignoreCase;
			#endregion


			#region Properties
			public bool GetIgnoreCase()				{ return m_ignoreCase; }
			public void SetIgnoreCase( bool value )	{ m_ignoreCase = value; }
			#endregion


			#region Constructors
			public PathComparer( bool ignore_case = false )		{ SetIgnoreCase( ignore_case );               }
			#endregion


			#region IEqualityComparer Implementation
			public bool Equals( string x, string y ) 	{ return String.Compare( x, y, GetIgnoreCase() ) == 0; }
			public int GetHashCode( string obj ) 		{ return (GetIgnoreCase() ? StringComparer.CurrentCultureIgnoreCase : StringComparer.CurrentCulture).GetHashCode( obj ); }
			#endregion
		}
		#endregion


		#region File Utilities
		internal static bool ShowInFolder( string fullPath )
		{
			if (string.IsNullOrEmpty( fullPath ))
				throw new System.ArgumentNullException( "fullPath" );

			fullPath = Path.GetFullPath( fullPath );

			IntPtr nativeFolder = NativeMethods2.ILCreateFromPathW (fullPath);
			bool ret;

			if (nativeFolder != IntPtr.Zero) {
				try {
					Marshal.ThrowExceptionForHR (NativeMethods2.SHOpenFolderAndSelectItems (nativeFolder, 0, IntPtr.Zero, 0));
					ret = true;
				} finally {
					NativeMethods2.ILFree (nativeFolder);
				}
			} else return false;

			return ret;
		}


		#region Helpers
		static int FindCharNth(string text, int occurence)
		{
			for( int i = text.Length-1;	i >= 0;	--i)
				if( text[i]==Path.DirectorySeparatorChar || text[i]==Path.AltDirectorySeparatorChar )
					if( occurence-- == 0 )	return i;

			return -1;
		}
		#endregion
		#endregion


		#region UI Helpers
		public static string DescribeMouseAction( HwMouseAction clickType )
		{
			switch ( clickType )
			{
				case HwMouseAction.CtrlClick:	return "Ctrl+Left-Click";
				case HwMouseAction.AltClick:	return "Alt+Left-Click";
				default:
				case HwMouseAction.DoubleClick:	return "Double-Click";
			}
		}

		public static bool IsOnUiThread
		{
			get { return VaWPFTheming.ThreadSafe.ThreadHelper.IsUIThread; }
		}
		#endregion


		#region Environment Variables
		internal static string ToRelativeDisplayPath( string dir, int max_components )
		{
			var new_directory = Regex.Replace( dir, @"win[0-9]+", "", RegexOptions.IgnoreCase );
			new_directory = Regex.Replace( new_directory, @"store[.]sln", ".sln", RegexOptions.IgnoreCase );
			new_directory = Regex.Replace( new_directory, @"all[.]sln", ".sln", RegexOptions.IgnoreCase );
			new_directory = Regex.Replace( new_directory, @"_[0-9]+([.]\w+)", "$1" );		// remove anything like "_d.exe" to ".exe" etc
			var index = FindCharNth( new_directory, max_components );						// find the last nth directory separator backwards, tracking to the end.  Go back some depth to abbreviate.
			return (index != -1) ? ".." + new_directory.Substring( index ) : new_directory;	// replace the remaining component with ".." (Matches the Ctrl+Tab ".." directory)
		}

		public static string ActiveDocumentPath( EnvDTE.DTE dte = null )
		{
			if (dte == null) dte = Package.GetGlobalService( typeof( DTE ) ) as DTE;
			if (dte != null && dte.ActiveDocument != null)
			{
				return SourceLinkManager.IsAstEnabled() ? ToRelativeDisplayPath( dte.ActiveDocument.FullName, 3 ) : dte.ActiveDocument.FullName;
			}
			return null;
		}

		public static string SolutionPath( EnvDTE.DTE dte = null )
		{
			if (dte == null) dte = Package.GetGlobalService( typeof( DTE ) ) as DTE;
			if (dte != null && dte.Solution != null)
			{
				return SourceLinkManager.IsAstEnabled() ? ToRelativeDisplayPath( dte.Solution.FullName, 1 ) : dte.Solution.FullName;
			}
			return null;
		}

		public static string ActiveProjectPath( EnvDTE.DTE dte = null )
		{
			if (dte == null) dte = Package.GetGlobalService( typeof( DTE ) ) as DTE;
			if (dte != null && dte.ActiveDocument != null && dte.ActiveDocument.ProjectItem != null && dte.ActiveDocument.ProjectItem.ContainingProject != null)
			{
				return SourceLinkManager.IsAstEnabled() ? ToRelativeDisplayPath( dte.ActiveDocument.ProjectItem.ContainingProject.FullName, 2 ) : dte.ActiveDocument.ProjectItem.ContainingProject.FullName;
			}
			return null;
		}

		internal static Func<string, string> CreateMacroResolver()
		{
			if (Package.GetGlobalService( typeof(DTE) ) is EnvDTE.DTE dte)
			{
				LazyPathParts cachedFile	 = new LazyPathParts( () => ActiveDocumentPath( dte ) );
				LazyPathParts cachedSln	 = new LazyPathParts( () => SolutionPath      ( dte ) );
				LazyPathParts cachedProj	 = new LazyPathParts( () => ActiveProjectPath ( dte ) );
				// NOTE: We cache these values aggressively so we don't have to hit VS for values multiple times.
				//       That means every request for these variables done through the same resolver will
				//       populate the same value, even if the document/solution/project gets changed before the next variable is hit.
				//       It's a snapshot of the VS state at the time each value was first resolved.
				return key =>
				{
					if (key.StartsWith( "FILE" ))
					{
						switch (key)
						{
							case "FILEPATH":	return cachedFile.GetPath     (null);
							case "FILEDIR" :	return cachedFile.GetDirectory(null);
							case "FILENAME":	return cachedFile.GetFileName (null);
							case "FILEEXT" :	return cachedFile.GetExtension(null);
						}
					}
					if (key.StartsWith( "SOLUTION" ))
					{
						switch (key)
						{
							case "SOLUTIONPATH":	return cachedSln.GetPath     (null);
							case "SOLUTIONDIR" :	return cachedSln.GetDirectory(null);
							case "SOLUTIONNAME":	return cachedSln.GetFileName (null);
							case "SOLUTIONEXT" :	return cachedSln.GetExtension(null);
						}
					}
					if (key.StartsWith( "PROJECT" ))
					{
						switch (key)
						{
							case "PROJECTPATH":	return cachedProj.GetPath     (null);
							case "PROJECTDIR" :	return cachedProj.GetDirectory(null);
							case "PROJECTNAME":	return cachedProj.GetFileName (null);
							case "PROJECTEXT" :	return cachedProj.GetExtension(null);
						}
					}
					return null;
				};
			}
			return null;
		}

		/// <exclude/>
		/// <summary>Expands environment variables.</summary>
		/// <param name="input">The input value.</param>
		/// <remarks>Expands environment variables.</remarks>
		public static string ExpandMacros( string input, params Func<string, string>[] mappers )
		{
			if (string.IsNullOrWhiteSpace( input ))
				return input;

			string MapVar( Match mt ) {
				var word_and_value = mt.Groups[1].Value.ToUpper();
				if (mappers != null && mappers.Length > 0) {
					string output = null;
					foreach (var mapper in mappers) {
						if (mapper == null) continue;
						output = mapper( word_and_value );
						if (output != null) break;
					}
					if (output != null) return output;
				}
				return mt.Value;	// unmatched tags are left as-is
			}

			return input = MacroPattern.Replace( input, MapVar );
		}

		/// <exclude/>
		/// <summary>
		/// Replaces invalid characters in a file or path string with the specified default.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <param name="default_char">The default character.</param>
		/// <returns></returns>
		public static string SanitizeFileName( string input, char default_char = '_' )
		{
			char [] arr = input.ToCharArray();
			char [] invalid = Path.GetInvalidFileNameChars();

			for ( int i = 0; i < arr.Length; ++i )
			{
				if ( Array.IndexOf( invalid, arr[i] ) >= 0 )
				{
					arr[i] = default_char;
				}
			}

			return new string( arr );
		}

		/// <exclude/>
		/// <summary>
		/// Compares two strings as paths for equality.
		/// Unicode normalizes them, and normalizes the / and \ characters
		/// for comparison with each other.
		/// </summary>
		/// <param name="path1"></param>
		/// <param name="path2"></param>
		/// <returns></returns>
		public static bool PathsEqual(string path1, string path2)
		{
			return string.Equals( GetComparablePath( path1, false ), GetComparablePath( path2, false ) );
		}
		/// <exclude/>
		/// <summary>Normalizes a string for comparison between paths or URLs, as best it can.</summary>
		/// <param name="path"></param>
		/// <param name="check_if_exists">Should this check if the filepath exists, or treat it as a URL on faillure until normalization fails.</param>
		/// <returns></returns>
		public static string GetComparablePath( string path, bool check_if_exists = true )
		{
			try
			{
				if( string.IsNullOrWhiteSpace( path ) )
					return null;

				if( check_if_exists && !File.Exists( path ) )
					return null;	// short cut this function

				return Path.GetFullPath( Path.IsPathRooted( path ) ? path : new Uri( path ).LocalPath ).Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar ).TrimEnd(Path.DirectorySeparatorChar).Normalize( NormalizationForm.FormC ).ToUpper();
			}
			catch( Exception e )
			{
				LogError( "GetComparablePath failed to resolve path: \"" + path + "\"" );
				LogException( e );
				// If anything goes wrong when attempting to compare file paths, don't crash, just upper-case the string and return it
			}

			return path?.ToUpper();
		}
		#endregion


		#region Behavior
		public static void OpenLink( string URI, string Arguments, HwLinkOptions.LinkBehavior behavior )
		{
			switch ( behavior )
			{
				case HwLinkOptions.LinkBehavior.OpenInExtBrowser:
					{
						var builder = new System.UriBuilder( URI );
						System.Diagnostics.Process.Start( builder.Uri.AbsoluteUri, string.Empty );
					}
					break;
				case HwLinkOptions.LinkBehavior.OpenInIntBrowser:
					{
						if (Package.GetGlobalService( typeof( DTE ) ) is EnvDTE.DTE dte)
						{
							var builder = new System.UriBuilder( URI );
							var url = builder.Uri.AbsoluteUri;
							dte.ItemOperations.Navigate( url, vsNavigateOptions.vsNavigateOptionsDefault );
						}
					}
					break;
				case HwLinkOptions.LinkBehavior.ShellExecute:
					{
						if (Package.GetGlobalService( typeof( DTE ) ) is EnvDTE.DTE dte)
						{
							var cd = Path.GetDirectoryName(ActiveDocumentPath(dte));
							if( SourceLinkManager.IsAstEnabled() && SourceLinkManager.IsTestLogging() )
							{
								var str = new StringBuilder();
								str.AppendLine( "ShellExecute" );
								str.AppendLine( "CD: " + cd );
								str.AppendLine( "URL: " + URI );
								str.AppendLine( "ARGS: " + Arguments );
								SourceLinkManager.WriteTestLog( str.ToString().Trim(), false );

							}else
								System.Diagnostics.Process.Start( new ProcessStartInfo(URI, Arguments){ WorkingDirectory = cd } );
						}
					}
					break;
			}
		}
		#endregion










		#region Registry Interactions
		#region Core Registry Keys and GetSetting<T>
		public static string RegistryBasePath()
		{
			{
				if (string.IsNullOrEmpty(s_root))
					s_root = $@"Software\TelvoVan\Visual Assist X\VaNet{HwPackage.IDEVersion}";
				return s_root;
			}
		}


		public static string SourceLinksRegistryPath()
		{
			return $@"{RegistryBasePath()}\SourceLinks";
		}

		public static string DefaultPluginPath
		{
			get
			{
				var rval = string.Empty;
				var env_path = System.Environment.GetEnvironmentVariable( "ProgramFiles" );
				if (string.IsNullOrEmpty( env_path ))
					env_path = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles );

				if( !string.IsNullOrEmpty( env_path ) )
					rval = Path.Combine( env_path, "SourceLinksPlugins" );

				if (!string.IsNullOrEmpty( rval ))
					rval += ";";

				return rval;
			}
		}

		public static string PluginPaths()
		{
			{ return ReadRegistryValue<string>( SourceLinksRegistryPath(), "PluginPaths", null ) ?? DefaultPluginPath; }
		}

		public static bool IncludeDebugPlugins
		{
			get { return ReadRegistryValue( SourceLinksRegistryPath(), "IncludeDebugPlugins", false ); }
		}

		internal static Guid? ParseGuid( string guidString )
		{
			if (string.IsNullOrWhiteSpace(guidString))
				return null;

			if (Guid.TryParse( guidString, out var guid ))
				return guid;

			return null;
		}


		internal static T GetSetting<T>( string Name, T defaultValue = default(T) )
		{
			return ReadRegistryValue( SourceLinksRegistryPath(), Name, defaultValue );
		}

		internal static void SetSetting<T>( string Name, T value )
		{
			WriteRegistryValue( SourceLinksRegistryPath(), Name, value );
		}
		#endregion


		public static RegistryKey SettingsRoot
		{
			get { return m_baseKey; }
		}


		public static void SetSettingsRoot( RegistryKey key )
		{
			m_baseKey = key;
		}
		#endregion


		#region Registry Operations
		public static bool SubKeyExists( string Subkey )
		{
			using (RegistryKey key = SettingsRoot.OpenSubKey( Subkey, false ))
				return key != null;
		}

		public static bool ValueExists( string Subkey, string Name )
		{
			try
			{
				using (RegistryKey key = SettingsRoot.OpenSubKey( Subkey, false ))
					if (key != null)
						return (Array.IndexOf( key.GetValueNames(), Name ) >= 0);
			}
			catch (Exception e)
			{
				LogException( e, false );
			}

			return false;
		}

		/// <summary>
		/// Sets a named value at the given Subkey path
		/// Strings, bools, bytes and enums get special handling, other values are stored as they are
		/// </summary>
		/// <param name="Subkey"></param>
		/// <param name="Name"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool WriteRegistryValue( string Subkey, string Name, object value, bool throw_on_error = false )
		{
			try
			{
				if( SourceLinkManager.IsAstEnabled() && SolutionIdentity.HasOverride )
					return false;

				using (RegistryKey key = SettingsRoot.CreateSubKey( Subkey ))
				{
					if ( key == null )
					{
						if ( throw_on_error ) throw new Exception( "Can not create subkey: " + Subkey );
						return false;
					}
					if ( value == null )
					{
						if ( key.GetValue( Name, null ) != null )
							key.DeleteValue( Name );
					}
					else if (value is string)
					{
						key.SetValue( Name, value, RegistryValueKind.String );
					}
					else if (value is bool)
					{
						key.SetValue( Name, new byte[] { ((bool)value) ? (byte)1 : (byte)0 } );
					}
					else if (value is byte)
					{
						key.SetValue( Name, new byte[] { (byte)value } );
					}
					else if (value.GetType().IsEnum)
					{
						// figure out the underlying type of the enum, to deduce how to store it for best-practices, and maximum compatibility
						Type underType = Enum.GetUnderlyingType( value.GetType() );
						if (underType == typeof(byte))
							key.SetValue( Name, new byte[] { (byte)value } );
						else
							key.SetValue( Name, Convert.ChangeType(value, underType) );
					}
					else
					{
						key.SetValue( Name, value );
					}
					return true;
				}
			}
			catch (Exception e)
			{
				LogException( e, false );
				if ( throw_on_error ) throw;
			}

			return false;
		}

		/// <summary>
		/// Returns an array of all subkeys under the given path
		/// </summary>
		/// <param name="Path"></param>
		/// <param name="throw_on_error"></param>
		/// <returns></returns>
		public static string [] GetSubKeyNames( string Path, bool throw_on_error = false )
		{
			using (RegistryKey key = SettingsRoot.OpenSubKey( Path ))
			{
				if (key == null)
				{
					if (throw_on_error) throw new Exception( "Can not open subkey: " + Path );
					return new string[0];
				}
				else
					return key.GetSubKeyNames() ?? new string[0];
			}
		}

		/// <summary>
		/// Returns an array of all values under the given path
		/// </summary>
		/// <param name="Path"></param>
		/// <param name="throw_on_error"></param>
		/// <returns></returns>
		public static string [] GetValueNames( string Path, bool throw_on_error = false )
		{
			using (RegistryKey key = SettingsRoot.OpenSubKey( Path ))
			{
				if (key == null)
				{
					if (throw_on_error) throw new Exception( "Can not open subkey: " + Path );
					return null;
				}
				else
					return key.GetValueNames();
			}
		}

		public static void DeleteSettingsKey( string Path, bool throw_on_error = false )
		{
			if( SourceLinkManager.IsAstEnabled() && SolutionIdentity.HasOverride )
				return;

			SettingsRoot.DeleteSubKeyTree( Path, throw_on_error );
		}

		/// <summary>
		/// Gets a named value from the registry at the given Subkey path
		///  Strings, bools stored as bytes and enums stored as names, bytes or numbers are handled directly; other types go through Convert or a TypeConverter.
		///  If nothing fits, the default value is returned.
		/// </summary>
		/// <param name="Path"></param>
		/// <param name="Name"></param>
		/// <param name="throw_on_error"></param>
		/// <returns></returns>
		public static T ReadRegistryValue<T>( string Path, string Name, T defaultValue = default(T), bool throw_on_error = false )
		{
			try
			{
				using (RegistryKey key = SettingsRoot.OpenSubKey( Path ))
				{
					if ( key == null )
					{
						if ( throw_on_error ) throw new Exception( "Can not open subkey: " + Path );
						return defaultValue;
					}

					var val = key.GetValue( Name, (object)defaultValue );	// static cast for PVS-Studio
					if ( val == null ) return defaultValue;

					var TT = typeof(T);
					{
						System.Type NonNullableType = System.Nullable.GetUnderlyingType(TT);
						if(NonNullableType != null)
							TT = NonNullableType;
					}

					if ( TT == typeof(string) )
					{
						// If it's coming from the registry as a string array, it should only be a string array if it had multiple entries, which we do not do for strings, and therefore have to be watching out for.
						var ary = (val as System.Array);
						if( ary != null && ary.Length == 1 ) {
							var str = ary.GetValue( 0 )?.ToString();
							if( str == null )
								return defaultValue;

							return (T)(object)str;
						}

						return (T)(object)val.ToString();
					}
					else if ( TT == typeof(bool) && val is byte[] )
					{
						byte[] bAry = val as byte[];
						return (T)(object)(bAry.Length != 0 && bAry[0] > 0);
					}
					else if ( TT.IsEnum )
					{
						if (val is string)
						{
							// this is assuming it was stored as a string (name) as opposed to the actual enum value
							string nme = val as string;
							foreach( T item in Enum.GetValues( TT ) )
							{
								if( string.Equals( Enum.GetName( TT, item ), nme ) )
									return item;
							}
							// no name matched, so drop through to the conversions below
						}
						else if (val is byte [])		// Now treat it as an enum with the value stored raw in the registry.  This will be the case when you use a byte enum as the backer for other enum defs.
						{
							byte[] bAry = val as byte[];
							if (bAry.Length != 0)
								return (T)Enum.ToObject( TT, bAry[0] );
							return defaultValue;
						}
						else
						{
							return (T)Enum.ToObject( TT, val );
						}
					}

					if( val is string && string.IsNullOrEmpty( val.ToString() ) )
						return defaultValue;	// don't treat empty strings as valid values in ReadRegistryValue<>

					if ( val.GetType() == typeof(T) )
					{
						return (T)val;
					}
					else
					{
						if (val is IConvertible && typeof(IConvertible).IsAssignableFrom( typeof(T) ))
						{
							return (T)Convert.ChangeType( val, typeof(T) );
						}
						else
						{
							var converter = TypeDescriptor.GetConverter( typeof( T ) );
							if (converter != null && converter.CanConvertFrom( val.GetType() ))
							{
								return (T)converter.ConvertFrom( val );
							}
							converter = TypeDescriptor.GetConverter( val );
							if (converter != null && converter.CanConvertTo( typeof(T) ))
							{
								return (T)converter.ConvertTo  ( val, typeof(T) );
							}
						}
					}
				}
			}
			catch ( Exception e )
			{
				LogException( e );
				if ( throw_on_error ) throw;
			}

			// fall back to at least saying nothing bad happened
			return defaultValue;
		}

		#endregion








		#region Output And Exception Helpers
		/// <summary>
		/// Sends a trace message to the debugger output
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void LogDebug( string format, params object[] args )
		{
			if (args == null || args.Length == 0)
				NativeMethods2.OutputDebugString( "VASL: " + format );
			else
				NativeMethods2.OutputDebugString( "VASL: " + string.Format( format, args ) );
		}

		/// <summary>
		/// Adds an error message to the application log
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void LogError( string format, params object[] args )
		{
			var message = (args == null || args.Length == 0) ? format : string.Format( format, args );
			SourceLinkManager.GetVaService()?.WriteToLog( "ERROR: [SourceLinks] " + message );
		}


		private static string FormatExceptionsForOutput(Exception e, int maxDepth = 5)
		{
			var str = new StringBuilder();
			str.AppendLine( "ERROR: [SourceLinks] Exception Caught:" );
			str.AppendLine( e.Message );
			str.AppendLine( "Callstack:" );
			str.AppendLine( e.StackTrace );

			e = e.InnerException;
			for (int i = 1; e != null && i <= maxDepth; e = e.InnerException, ++i)
			{
				str.AppendLine( $"Inner Exception [{i}]:" );
				str.AppendLine( e.Message );
				str.AppendLine( "Callstack:" );
				str.AppendLine( e.StackTrace );
			}

			return str.ToString();
		}


		/// <summary>
		/// Outputs an exception to the application log
		/// </summary>
		/// <param name="e"></param>
		public static void LogException(Exception e, bool show_full_callstack = true)
		{
			SourceLinkManager.GetVaService()?.WriteToLog( FormatExceptionsForOutput( e ) );
		}

		/// <summary>
		/// Outputs an exception to the debugger output, and a copy into the application log
		/// </summary>
		/// <param name="e"></param>
		public static void LogExceptionToDebugOutput( Exception e )
		{
			NativeMethods2.OutputDebugString( e.ToString() );
			SourceLinkManager.GetVaService()?.WriteToLog( FormatExceptionsForOutput( e ) );
		}
		#endregion










		#region Guid Utilities

		/// <summary>Replaces all Guids with the generic Guid ("11112222-3333-4444-5555-6666777788889999")</summary>
		/// <param name="input">the string to scan for and replace Guids with the fixed string replacement</param>
		/// <returns>A string with all guids removed</returns>
		public static string MaskGuids( string input )	{ return Regex.Replace( input, @"[0-9A-Fa-f]{8}[-](?:[0-9A-Fa-f]{4}[-]){3}[0-9A-Fa-f]{12}", "11112222-3333-4444-5555-6666777788889999" ); }
		#endregion
		#region Regex Utilities
		/// <summary>Removes the Regex tag (and the rest of its line) from a string</summary>
		/// <param name="input">the string to remove the regex tags from</param>
		/// <returns>A string with the regex removed</returns>
		public static string RemoveRegexAttributes( string input )
		{
			string result;
			using (var reader = new StringReader( input ))
			{
				var builder = new StringBuilder();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					var idx = line.IndexOf( "Regex=\"" );
					if (idx >= 0)
					{
						line = line.Substring( 0, idx ) + "Regex=\"REMOVED FOR AST\"";
					}

					if (reader.Peek() >= 0)
						builder.AppendLine( line );
					else
						builder.Append( line );
				}
				result = builder.ToString();
			} /* end-using (StringReader) */

			return result;
		}
		#endregion


		#region Logging
		public static void AppendListViewDump( HwListView lv, StringBuilder str, uint depth = 0 )
		{
			str.AppendLine( IndentText( $"Items: { lv.Items.Count }", depth ) );
			for (int i = 0; i < lv.Items.Count; ++i)
			{
				var item = lv.Items[i]; var log = item.Tag as HwLinkOptions;
				if (log == null) continue;

				var selected = item.Selected ? ", Selected" : string.Empty;
				var readonly_ = log.ReadOnly ? ", ReadOnly" : string.Empty;
				str.AppendLine( IndentText( $"Link: {(log.Enabled ? "Enabled" : "Disabled")}, {log.Scope}, {log.Name}{readonly_}{selected}", depth ) );
			}
		}

		public static void AppendControlDump(Control ctrl, StringBuilder str, uint depth = 0)
		{
			var type = ctrl.GetType();

			// under automated tests, report the nearest WinForms base type instead of our own control types
			if (SourceLinkManager.IsAstEnabled())
				while (type != null && !type.FullName.Contains("System.Windows.Forms"))
					type = type.BaseType;

			var info = $"{type.Name}, \"{ctrl.Text}\"";
			if (ctrl is CheckBox cb)
			{
				info += $", {(cb.Checked ? "Checked" : "Unchecked")}";
			}
			else if (ctrl is RadioButton rb)
			{
				info += $", {(rb.Checked ? "Checked" : "Unchecked")}";
			}

			info += $", {(ctrl.Enabled ? "Enabled" : "Disabled")}, {(ctrl.Visible ? "Visible" : "Hidden")}";

			str.AppendLine( IndentText( info, depth ) );

			if (ctrl is HwListView hlv)
			{
				AppendListViewDump( hlv, str, depth );
			}

			if (ctrl.HasChildren)
				foreach (Control child in ctrl.Controls)
					AppendControlDump( child, str, depth + 1 );
		}

		public static string IndentText( string text, uint depth = 1, string indent = "\t" )
		{
            if (depth == 0 || string.IsNullOrEmpty(indent)) return text;

			var str = new StringBuilder( text.Length + indent.Length * (int)depth * 20 );
			for( int i = 0; i < depth; str.Append(indent), ++i ) { }
			indent = str.ToString();

			bool nextNewline = false;
			void nextNewlineIfNonEmpty()
			{
				if (nextNewline)
				{
					str.Append( indent );
					nextNewline = false;
				}
			}

			for (int i = 0; i < text.Length; ++i)
			{
				char c = text[i];
				if (c == '\n')
				{
					nextNewlineIfNonEmpty();
					str.Append( c );
					nextNewline = true;
				}
				else if (c == '\r')
				{
					nextNewlineIfNonEmpty();
					str.Append( c );
					if ((i+1) < text.Length && text[i+1] == '\n')
					{
						++i;
						str.Append( text[i] );
					}
					nextNewline = true;
				}
				else
				{
					nextNewlineIfNonEmpty();
					str.Append( c );
				}
			}

			return str.ToString();
		}
		#endregion
	}
}
