/*
 * Reads and writes per-user settings as values under one HKCU registry key, and keeps window
 * placement there as a string value. SaveSetting and GetSetting do the registry work, and the
 * placement and dialog helpers call them with the path from VAXRegistryPath. Booleans are stored
 * as a one-byte binary value and decoded back by GetSetting, so the two methods must change
 * together. Both methods catch errors and return false or the default, unless the caller asks them
 * to throw.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;

namespace VASnippetEditor
{
	internal class AppSettings
	{
		static string m_vax_reg_path;
		/// <summary>
		/// Set this to null or empty to fall back to the built-in default subkey under HKCU.
		/// </summary>
		public static string VAXRegistryPath
		{
			get
			{
				if (String.IsNullOrEmpty(m_vax_reg_path))
					return @"Software\TelvoVan\Visual Assist X\VATE\Autotext Dialog";
				else
					return m_vax_reg_path;
			}
			set
			{
				m_vax_reg_path = value;
			}
		}

		#region Generic Save/Load

		public static bool SaveWindowPlacement(System.Windows.Window wnd, string key = "WindowPlacement")
		{
			var ws = VaWPFTheming.WindowPlacement.GetWindowPlacementString(wnd);
			return AppSettings.SaveSetting(VAXRegistryPath, key, ws);
		}

		/// <summary>
		/// With no saved placement, the window is centered on its owner and true is returned; any
		/// exception from reading or applying the string yields false.
		/// </summary>
		public static bool LoadWindowPlacement(System.Windows.Window wnd, string key = "WindowPlacement")
		{
			try
			{
				var ws = AppSettings.GetSetting<string>(VAXRegistryPath, key, String.Empty);
				if (String.IsNullOrEmpty(ws))
				{
					wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
					return true;
				}
				return VaWPFTheming.WindowPlacement.ApplyWindowPlacementString(wnd, ws);
			}
			catch { }
			return false;
		}

		public static bool SaveSetting(string Subkey, string Key, object Setting, bool exceptions=false)
		{
			try
			{
				// CreateSubKey opens the subkey, or creates it along with any missing parents.
				using (RegistryKey ParentKey = Registry.CurrentUser.CreateSubKey(Subkey))
				{
					if (null == ParentKey)
					{
						if (exceptions)
							throw new System.Exception("Can not create HKCU subkey: " + Subkey);
						else
							return false;
					}

					// Booleans become a binary value holding 1 or 0; other types go to SetValue,
					// which picks the registry kind from the runtime type.
					if (Setting is string)
						ParentKey.SetValue(Key, Setting, RegistryValueKind.String);
					else if (Setting is bool)
						ParentKey.SetValue(Key, new byte[] { (byte)((bool)Setting ? 1 : 0) });
					else
						ParentKey.SetValue(Key, Setting);
				}

				return true;
			}
			catch (System.Exception ex)
			{
				if (exceptions) throw ex;
			}
			return false;
		}

		public static TValue GetSetting<TValue>(string Subkey, string Key, TValue Default = default(TValue), bool exceptions = false)
		{
			try
			{
				using (RegistryKey ParentKey = Registry.CurrentUser.OpenSubKey(Subkey))
				{
					if (null == ParentKey)
					{
						if (exceptions)
							throw new System.Exception("Can not open HKCU subkey: " + Subkey);
						else
							return Default;
					}

					// A missing value with a null default yields an empty string here, because
					// Convert.ToString turns null into "".
					if (typeof(TValue) == typeof(string))
						return (TValue)(object)Convert.ToString(ParentKey.GetValue(Key, Default));

					object val = ParentKey.GetValue(Key, Default);
					if (val == null)
						return Default;

					Type typ = typeof(TValue);
					// Decodes the byte written by SaveSetting: true when the first byte is
					// nonzero, false for an empty array.
					if (typ == typeof(bool) && val is byte[])
					{
						var arr = val as byte[];
						return (TValue)(object)(arr.Length > 0 && arr[0] > 0);
					}

					if (typ.IsEnum)
					{
						if (val is string)
						{
							string sval = val as string;
							// Names are compared case-sensitively; a string that matches no member
							// falls through to the converter steps below.
							foreach (TValue e in System.Enum.GetValues(typ))
							{
								if (String.Equals(System.Enum.GetName(typ, e), sval))
									return e;
							}
						}
						else if (val.GetType().IsPrimitive)
						{
							return (TValue)val;
						}
						else
						{
							return Default;
						}
					}

					if (val is string && String.IsNullOrEmpty(val.ToString()))
						return Default;

					if (val.GetType() == typeof(TValue))
						return (TValue)val;

					if (val is IConvertible && typeof(TValue).IsSubclassOf(typeof(IConvertible)))
						return (TValue)Convert.ChangeType(val, typeof(TValue));

					// Tries the target type's converter first, so a stored "12" read as int goes
					// through Int32Converter to 12; it then tries the stored value's own
					// converter, and if neither applies, Default is returned.
					var cnv = TypeDescriptor.GetConverter(typeof(TValue));
					if (cnv != null && cnv.CanConvertFrom(val.GetType()))
						return (TValue)cnv.ConvertFrom(val);

					cnv = TypeDescriptor.GetConverter(val);
					if (cnv != null && cnv.CanConvertTo(typeof(TValue)))
						return (TValue)cnv.ConvertTo(val, typeof(TValue));
				}
			}
			catch (System.Exception ex)
			{
				if (exceptions) throw ex;
			}
			return Default;
		}
		#endregion

		internal static TValue GetDialogSetting<TValue>(string name, TValue default_value = default(TValue))
		{
			return AppSettings.GetSetting<TValue>(AppSettings.VAXRegistryPath, name, default_value);
		}
		internal static bool SaveDialogSetting(string name, object value)
		{
			return AppSettings.SaveSetting(AppSettings.VAXRegistryPath, name, value);
		}
	}
}
