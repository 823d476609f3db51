/*
 * Recognizes file references in editor text and turns them into hover tooltips, a context menu and
 * a click action. A factory creates one plugin object per link id. Each object loads its settings
 * from a per-id store, adds itself to a shared static list so FindInstance can find it by id, and
 * removes itself on Dispose. GetRegex builds the matching pattern from the configured keywords and
 * suffix characters. GetTooltip wraps a preview from Item in a WPF panel, caches slow previews,
 * and returns XAML that binds its content through a converter given this object's id. Execute and
 * every context-menu entry end in OpenItem, which dispatches on the chosen open action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using VaWPFTheming;
using DradaVia.SourceLinks;
using SWF = System.Windows.Forms;

namespace FilePlugin
{
	[Guid("719BEF2D-EEA1-4595-934E-A8255896EB49")]
	internal class FilePluginFactory : IPluginFactory
	{
		public FilePluginFactory()
		{
			// Visual styles are enabled here so that the Windows Forms message boxes shown later
			// by OpenItem use the themed look.
			SWF.Application.EnableVisualStyles();
		}

		public string Name => "File Viewer (TelvoVan Software)";

		public IPlugin CreatePlugin(Guid linkId)
		{
			// Each call builds a new plugin object, which reads its own settings for that link id.
			return new FilePlugin(linkId);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Implements the core plugin logic for the File Viewer extension.
	/// <para>
	/// This class handles filename recognition, tooltip and context-menu 
	/// generation, and dispatching of different open actions (shell‑execute,
	/// “Open With…” dialog, Visual Studio IDE, reveal in file location, or in‑IDE view).
	/// </para>
	/// </summary>
	[Guid("EF10DE5D-4833-4D57-9FE1-5553D7AEB237")]
	internal class FilePlugin : VAWindowPlacement, IPlugin
	{
		/// <summary>
		/// String that is uses by GetTooltip to return as result to be shown as tooltip
		/// </summary>
		private const string MSG_MissingCfg = "Preview is not available";

		#region Constants

		private const string CFG_Themed = "Themed";

		private const string CFG_OpenAction = "OpenAction";

		private const string CFG_Keywords = "Keywords";

		private const string CFG_Suffixes = "Suffixes";

		private const string CFG_TTCacheSize = "ToolTipCacheSize";

		private const string CFG_TTMaxExtents = "ToolTipMaxExtents";
		#endregion

		#region Defaults
		private const string STR_DefaultKeywords = "File;See also;See;";
		private const string STR_DefaultSuffixes = ":=";
		#endregion

		#region SelfCFG
		private class CFG
		{
			/// <summary>
			/// Kept so that Save writes to the same per-id store the constructor read from.
			/// </summary>
			private Guid link_id;
			public string Keywords
			{
				get;
				set;
			}

			public string Sfx
			{
				get;
				set;
			}

			public int TTCache
			{
				get;
				set;
			}

			public double TTMaxExtents
			{
				get;
				set;
			}

			public string ViewerPlacement
			{
				get;
				set;
			}

			public bool Themed
			{
				get;
				set;
			}

			public OpenActionEnum OpenAction
			{
				get;
				set;
			}

			/// <summary>
			/// Each setting falls back to a default when the store lacks it: themed on,
			/// ShellExecute, the default keyword list, the ":=" suffixes, a cache of 5 and extents
			/// of 500.
			/// </summary>
			public CFG(Guid id)
			{
				link_id = id;
				using(var store = PluginUtils.GetSettingsStore<FilePlugin>(id))
				{
					Themed = store.GetValueOrDefaultAs(CFG_Themed, true);
					OpenAction = store.GetValueOrDefaultAs(CFG_OpenAction, OpenActionEnum.ShellExecute);
					Keywords = store.GetValueOrDefaultAs(CFG_Keywords, STR_DefaultKeywords);
					Sfx = store.GetValueOrDefaultAs(CFG_Suffixes, STR_DefaultSuffixes);
                    TTCache = store.GetValueOrDefaultAs(CFG_TTCacheSize, 5);
                    TTMaxExtents = store.GetValueOrDefaultAs(CFG_TTMaxExtents, 500);
                }
			}

			public void Save()
			{
				using(var store = PluginUtils.GetSettingsStore<FilePlugin>(link_id))
				{
					// Every value is written as its string form, under the same keys the
					// constructor reads.
					store[CFG_Themed] = Themed.ToString();
					store[CFG_OpenAction] = OpenAction.ToString();
					store[CFG_Keywords] = Keywords;
					store[CFG_Suffixes] = Sfx;
                    store[CFG_TTCacheSize] = TTCache.ToString();
                    store[CFG_TTMaxExtents] = TTMaxExtents.ToString();
                }
			}
		}
		#endregion

		#region Private fields
		private Guid id;
		private FilePlugin.CFG Settings { get; set; }
		/// <summary>
		/// Built once in the constructor and returned by every successful GetTooltip call.
		/// </summary>
		private string toolTipXaml;
		/// <summary>
		/// Holds the panel from the last GetTooltip call; GetToolTipContent hands it out.
		/// </summary>
		private FrameworkElement toolTipContent;
		/// <summary>
		/// Shared by all plugin objects and locked on the list itself. The constructor adds to it,
		/// Dispose removes from it and FindInstance searches it.
		/// </summary>
		private static List<FilePlugin> instances = new List<FilePlugin>();
		/// <summary>
		/// Caches previews keyed by path and anchor; its size comes from the stored cache setting.
		/// </summary>
		private Utils.TooltipCache toolTipCache;
		private ContextMenu menu;
		#endregion

		#region Construction & destruction
		internal FilePlugin(Guid id)
			: base("FilePlugin", false)
		{
			this.id = id;
			Settings = new FilePlugin.CFG(id);
			toolTipCache = new Utils.TooltipCache(Settings.TTCache);
			// The doubled braces become literal braces, so the markup reads Content="{Binding
			// Converter={x:Static local:Utils.IdToContentConverter}, ConverterParameter=<this
			// id>}". The assembly's full name lets the local prefix resolve to this assembly.
			toolTipXaml = $@"<ContentControl
					xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
					xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
					xmlns:local=""clr-namespace:FilePlugin;assembly={Assembly.GetExecutingAssembly()
                    .FullName}""
					Content=""{{Binding Converter={{x:Static local:Utils.IdToContentConverter}}, 
					ConverterParameter={id}}}""/>";
			lock(instances)
			{
				instances.Add(this);
			}
		}

		/// <summary>
		/// A linear scan under the lock. It returns the first object with this id, or null once
		/// that object has been disposed or was never created.
		/// </summary>
		internal static FilePlugin FindInstance(Guid id)
		{
			lock(instances)
			{
				foreach(var inst in instances)
				{
					if(inst.id == id)
						return inst;
				}
			}
			return null;
		}
		#endregion

		#region Interface implementation
		public PluginFlags Flags
		{
			get
			{
				return PluginFlags.OverrideRegex
					| PluginFlags.Configurable
					| PluginFlags.GetTooltipInUIThread
					| PluginFlags.OverrideExecute
					| PluginFlags.OverrideContextExecute;
			}
		}
		#endregion

		#region Some aux functions

		/// <summary>
		/// Fixes up a keyword list by trimming, escaping, and sorting entries.
		/// </summary>
		/// <param name="keywords">
		/// A semicolon-separated string of keywords.  
		/// On input may contain unescaped, untrimmed entries; on return
		/// it contains a single regex‑escaped string.
		/// </param>
		private void FixKeywords(ref string keywords)
		{
			try
			{
				// Example with the default "File;See also;See;": the empty last entry is dropped,
				// and escaping turns the space in "See also" into "\ ". The descending sort then
				// gives "See\ also|See|File". Longer entries that share a prefix come first, so
				// the alternation tries "See also" before "See".
				if(!String.IsNullOrEmpty(keywords))
				{
					var keywor = keywords.Split(new char[] { ';' });
					var regex = new List<string>(keywor.Length);
					for(int i = 0; i < keywor.Length; i++)
					{
						keywor[i] = keywor[i]?.Trim();
						if(!String.IsNullOrEmpty(keywor[i]))
						{
							regex.Add(System.Text.RegularExpressions.Regex.Escape(keywor[i]));
						}
					}
					keywor = regex.ToArray();
					Array.Sort<string>(keywor, (sx, sy) => { return String.Compare(sy, sx, StringComparison.CurrentCultureIgnoreCase); });
					keywords = String.Join("|", keywor);
				}
			}
			catch(Exception)
			{
				// On any exception the default keyword list is substituted.
				keywords = STR_DefaultKeywords;
			}
		}

		/// <summary>
		/// Escapes special regex characters in a suffix string (e.g. “=” or “:”)
		/// so you can safely splice it into a regex pattern.
		/// </summary>
		/// <param name="suffixes">
		/// The raw suffix chars to escape; updated in place with
		/// each potentially special char prefixed by a backslash.
		/// </param>
		private void FixSuffixes(ref string suffixes)
		{
			// Only ^, -, ] and \ are escaped, because GetRegex places the result inside a
			// character class, where only these are special. The default ":=" passes through
			// unchanged, while "a-b" becomes "a\-b". Doubling the capacity covers the case where
			// every character is escaped.
			StringBuilder sb = new StringBuilder(suffixes.Length * 2);

			foreach(char c in suffixes)
			{
				if("^-]\\".IndexOf(c) >= 0)
					sb.Append('\\');
				sb.Append(c);
			}
			suffixes = sb.ToString();
		}
		#endregion

		/// <summary>
		/// Builds the regular expression used by the engine to detect candidate “file”
		/// and “filePart” tokens. This pattern:
		/// 
		///    • Captures standalone Windows‑style absolute paths
		///    (e.g. C:\mydata\my.json) even in a text that has words File and Json
		///    in them with the specified raw file extensions
		///    
		///    • Matches relative paths (e.g. ./foo/bar.txt, ../data/info.json, mydata/info.json),
		///    even if it happens that they contain key words as well.
		///    
		///    • Captures leading keywords plus separator (e.g. File=..., See: "./myfile.json")
		///    
		/// … and also allows you to put “:line:column?” right after the filename so that
		/// clicking can jump to that exact spot in your editor.
		/// </summary>
		public string GetRegex()
		{
			// Sanitize & sort
			string filePartTypes = Settings.Keywords;
			string suffixes = Settings.Sfx;
			// After these calls the keywords form a regex alternation and the suffixes form the
			// body of a character class.
			FixKeywords(ref filePartTypes);
			FixSuffixes(ref suffixes);

			// Pieces of URI characters
			const string uriPathChars = "a-zA-Z0-9-._~/?[\\]@!$&'()*+,=%";

			// Pieces of Characters not allowed at start of path
			const string notFirst = ":#";

			// The first branch matches a bare path: a drive prefix like "C:\", or a relative start
			// such as "./", "../" or "\". It must follow whitespace or line start and runs lazily
			// to a dot and one of Item.ORedExtensions. The second branch needs a keyword, then one
			// suffix character, then VALUE. VALUE is a quoted string with backslash escapes or an
			// unquoted run. The trailing group takes ":" or "#" plus URI characters after an
			// extension. Example: in "See: ./a.txt:12", VALUE is "./a.txt" and ":12" is matched
			// after it.
			return $@"(?:(?<VALUE>(?<=\s|^)(?:[a-zA-Z]:[\\/]|(?<![\\\w]|//)(?:(?<![.])(?:[.]{{0,2}}[\\/])(?:[.][.][\\/])*))\w.+?[.](?:{Item.ORedExtensions}))\b|(?:\b(?:{filePartTypes})\s*[{suffixes}]\s*(?<VALUE>[""](?:[^""\\]|\\.)*[""]|(?:[a-zA-Z]:[\\/])?[^\s{notFirst}*?<>""|;]+(?=;|$|\s|(?<=[.]\w+)[{notFirst}][{uriPathChars}]))))(?:(?<=[.]\w+[""]?)[{notFirst}][{uriPathChars}]+)?";
		}

		internal object GetToolTipContent()
		{
			return toolTipContent;
		}
		public string GetTooltip(MarkerContext ctx)
		{
			// Cleared first so that the early return below leaves no panel from a previous hover.
			toolTipContent = null;
			Item cfgItem = new Item(ctx, this, Settings.Themed, Settings.TTMaxExtents);

			Item.VisualFlags visualFlags = Item.VisualFlags.None;
			if(cfgItem.FileExists)
			{
				// A cached visual still sits in the panel it was last shown in. Clearing that
				// panel detaches it so it can go into a new Label, since a WPF element can have
				// only one parent.
				if(toolTipCache.Enabled && toolTipCache.TryGet(cfgItem.PathForCache, cfgItem.Anchor, out toolTipContent))
				{
					((toolTipContent?.Parent as Utils.ToolTipPanel))?.Children.Clear();
					// Tag holds the flags saved when the visual was built, so a cache hit restores
					// them without rebuilding.
					if(null != toolTipContent)
						visualFlags = (Item.VisualFlags)toolTipContent.Tag;
				}
				else
				{
					// Only previews that take more than 300 ms to build are cached; faster ones
					// are rebuilt on each hover.
					Stopwatch sw = new Stopwatch();
					sw.Start();
					toolTipContent = cfgItem.CreateVisual(true, out visualFlags);
					sw.Stop();
					// A missing preview for an existing file yields this plain message instead of
					// the XAML.
					if(null==toolTipContent)
						return MSG_MissingCfg;
					toolTipContent.Tag = visualFlags;
					if(toolTipCache.Enabled && sw.ElapsedMilliseconds > 300)
						toolTipCache.Add(cfgItem.PathForCache, cfgItem.Anchor, toolTipContent);
				}
			}

			OpenActionEnum open_action = Settings.OpenAction;
			// For thumbnails and icons the hint text names ShellExecute in place of View.
			if(((visualFlags & Item.VisualFlags.IsThumbnail) == Item.VisualFlags.IsThumbnail
				|| (visualFlags & Item.VisualFlags.IsIcon)==Item.VisualFlags.IsIcon)
				&& open_action==OpenActionEnum.View)
				open_action = OpenActionEnum.ShellExecute;
			string openActionStr = SettingsDialog.OpenActionString(open_action, false);
			// The action name is lower-cased at its first letter because it sits mid-sentence, so
			// "Open..." becomes "open...".
			if(openActionStr.Length>0 && char.IsUpper(openActionStr[0]))
				openActionStr = char.ToLower(openActionStr[0])+openActionStr.Substring(1);
			// These two dots plus the period the hint adds later form an ellipsis.
			if(open_action==OpenActionEnum.OpenWithDialog)
				openActionStr += "..";

			var panel = new Utils.ToolTipPanel(Settings.Themed){
				IsHitTestVisible = false,
				Orientation = Orientation.Vertical };
			var tbFileName = new TextBlock()
			{
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = Settings.TTMaxExtents
			};
			// For a missing file, the resolved path is shown above "File not found." only when it
			// differs from the text in the editor.
			if(cfgItem.FileExists)
				tbFileName.Text = cfgItem.FullPath;
			else
				tbFileName.Text = (cfgItem.FullPathEqualsInputPath? string.Empty : cfgItem.FullPath+Environment.NewLine) + "File not found.";
			panel.Children.Add(tbFileName);

			if(null!=toolTipContent)
				panel.Children.Add(new Label
				{
					Margin = new Thickness(0, 2, 0, 0),
					Padding = new Thickness(0),
					Content = toolTipContent
				});

			if(cfgItem.FileExists)
			{
				if((visualFlags & Item.VisualFlags.WheelSupport) == Item.VisualFlags.WheelSupport)
					panel.Children.Add(new Label
					{
						Margin = new Thickness(0, 2, 0, 0),
						Padding = new Thickness(0),
						Content = "Use wheel to extend/shrink visible range."
					});

				if(PluginUtils.ShowAction)
					panel.Children.Add(new Label
					{
						Margin = new Thickness(0, 2, 0, 0),
						Padding = new Thickness(0),
						Content = PluginUtils.OpenLinkMouseAction + " to " + openActionStr + "."
					});
			}
			if(PluginUtils.ShowAction)
			{
				// The right-click hint also appears when only the folder exists, because the
				// menu's location entry needs only the folder.
				if(cfgItem.FileExists || cfgItem.FileLoactionExists)
					panel.Children.Add(new Label
					{
						Margin = new Thickness(0, 2, 0, 0),
						Padding = new Thickness(0),
						Content = "Right-click to open context menu."
					});
			}

			// The preview now sits inside this panel, so the panel replaces it as the content that
			// GetToolTipContent returns.
			toolTipContent = panel;

			return toolTipXaml;
		}

		/// <summary>
		/// Only the open action and the keywords are edited. The cache size is taken from the cache
		/// itself, and the cache is cleared so that previews are rebuilt with the new settings.
		/// </summary>
		public void Configure()
		{
			var cfgDlg = new SettingsDialog();
			cfgDlg.Owner = Application.Current.MainWindow;
			cfgDlg.OpenAction = Settings.OpenAction;
			cfgDlg.Keywords = Settings.Keywords;
			if(true == cfgDlg.ShowDialog())
			{
				Settings.OpenAction = cfgDlg.OpenAction;
				Settings.Keywords = cfgDlg.Keywords;
                Settings.TTCache = toolTipCache.MaxCount;
                Settings.Save();
                toolTipCache.Clear();
			}
		}


		/// <summary>
		/// No URL is given; clicks are handled by Execute and ContextExecute instead.
		/// </summary>
		public string GetUrl(MarkerContext ctx)
		{
			return string.Empty;
		}

		/// <summary>
		/// Performs the specified action on the given file item in the active IDE or via shell.
		/// </summary>
		/// <param name="cfgItem">
		/// Descriptor of the file to open (path, extension, line/column info, etc.).
		/// </param>
		/// <param name="action">
		/// Which view/operation to perform: 
		///   • ShellExecute – launch with Windows shell  
		///   • OpenWithDialog – prompt “Open with…”  
		///   • OpenInIDE – let Visual Studio handle it  
		///   • OpenLocation – reveal in File Explorer  
		///   • View – in‑plugin visual (or fallback to one of the above)
		/// </param>
		private static void OpenItem(Item cfgItem, OpenActionEnum action)
		{
			try
			{
				ThreadHelper.ThrowIfNotOnUIThread("OpenItem");
				// A missing file stops here unless the action is OpenLocation and the folder still
				// exists. The error box is owned by the IDE main window through a Windows Forms
				// handle wrapper.
				if(!cfgItem.FileExists)
				{
					if(action != OpenActionEnum.OpenLocation || !cfgItem.FileLoactionExists)
					{
						SWF.IWin32Window owner = new OldWindow(new WindowInteropHelper(Application.Current.MainWindow).Handle);
						if(action!=OpenActionEnum.OpenLocation)
							SWF.MessageBox.Show(owner, "File not found.", "File Viewer Plugin", SWF.MessageBoxButtons.OK, SWF.MessageBoxIcon.Error);
						else
							SWF.MessageBox.Show(owner, "File location not found.", "File Viewer Plugin", SWF.MessageBoxButtons.OK, SWF.MessageBoxIcon.Error);
						return;
					}
				}
				switch(action)
				{
					case OpenActionEnum.ShellExecute:
						System.Diagnostics.Process.Start(cfgItem.FullPath, string.Empty);
						break;
					case OpenActionEnum.OpenWithDialog:
						Utils.OpenWithDialog(cfgItem.FullPath);
						break;
					case OpenActionEnum.OpenInIDE:
						DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
						if(null!=dte)
						{
							// An HTML file with no line number is opened as a URI in the IDE, with
							// the anchor added as a fragment. UriBuilder turns the local path into
							// an absolute file URI.
							if((cfgItem.GoTo<=0)
								&& ("html".Equals(cfgItem.Extension) || "htm".Equals(cfgItem.Extension)))
							{
								string url = cfgItem.FullPath;
								if(!string.IsNullOrEmpty(cfgItem.Anchor))
									url = url + "#" + cfgItem.Anchor;
								var ub = new UriBuilder(url);
								string bisu = ub.Uri.AbsoluteUri;
								dte.ItemOperations.Navigate(bisu);
							}
							else
							{
								// The path is quoted so that a path with spaces stays one
								// argument. The jump to a line happens only for text files with a
								// positive line.
								dte.ExecuteCommand("File.OpenFile", "\"" + cfgItem.FullPath + "\"");
								if(cfgItem.GoTo>0 && cfgItem.IsText)
									dte.ExecuteCommand("Edit.GoTo", cfgItem.GoTo.ToString());
							}
						}
						break;
					case OpenActionEnum.OpenLocation:
						if(cfgItem.FileExists)
							Utils.SelectInFileExplorer(cfgItem.FullPath);
						else if(cfgItem.FileLoactionExists)
							System.Diagnostics.Process.Start("explorer.exe", "\""+Path.GetDirectoryName(cfgItem.FullPath)+"\"");
						break;
					// View uses the IDE for items marked ViewInIDE and the shell for items it
					// cannot show. Otherwise it shows a modal viewer holding a full preview. A
					// null preview falls back to the shell. The nested calls never reach View
					// again, so the recursion is at most one level deep.
					case OpenActionEnum.View:
						if(cfgItem.ViewInIDE)
						{
							OpenItem(cfgItem, OpenActionEnum.OpenInIDE);
						}
						else if(!cfgItem.CanView)
						{
							OpenItem(cfgItem, OpenActionEnum.ShellExecute);
						}
						else
						{
							FrameworkElement visual = cfgItem.CreateVisual(false);
							if(null != visual)
							{
								ViewerDialog viewer = new ViewerDialog(cfgItem.Plugin);
								viewer.Content = visual;
								viewer.Owner = Application.Current.MainWindow;
								viewer.ShowDialog();
							}
							else
								OpenItem(cfgItem, OpenActionEnum.ShellExecute);
						}
						break;
				}
			}
			catch(Exception )
			{
			}
		}

		/// <summary>
		/// Each menu handler reads the Item that CreateMenuItem stored in the menu item's Tag.
		/// </summary>
		private static void MenuItem_Open(object sender, RoutedEventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var mi = sender as MenuItem;
			var item = mi?.Tag as Item;
			OpenItem(item, OpenActionEnum.ShellExecute);
		}

		private static void MenuItem_OpenWith(object sender, RoutedEventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var mi = sender as MenuItem;
			var item = mi?.Tag as Item;
			OpenItem(item, OpenActionEnum.OpenWithDialog);
		}

		private static void MenuItem_View(object sender, RoutedEventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var mi = sender as MenuItem;
			var item = mi?.Tag as Item;
			OpenItem(item, OpenActionEnum.View);
		}

		private static void MenuItem_OpenInVS(object sender, RoutedEventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var mi = sender as MenuItem;
			var item = mi?.Tag as Item;
			OpenItem(item, OpenActionEnum.OpenInIDE);
		}

		private static void MenuItem_OpenLocation(object sender, RoutedEventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var mi = sender as MenuItem;
			var item = mi?.Tag as Item;
			OpenItem(item, OpenActionEnum.OpenLocation);
		}

		private static MenuItem CreateMenuItem(OpenActionEnum action, object tag, bool enabled, RoutedEventHandler clickHandler)
		{
			// The menu label comes from the same name lookup as the tooltip hint, and "Open with"
			// gets three dots.
			string actionText = SettingsDialog.OpenActionString(action, true);
			if(action == OpenActionEnum.OpenWithDialog)
				actionText += "...";
			MenuItem result = new MenuItem
			{
				Header = actionText,
				IsEnabled = enabled,
				Tag = tag
			};
			result.Click += clickHandler;
			return result;
		}

		public void Execute(MarkerContext ctx)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			// The configured action is used as stored, without the thumbnail and icon substitution
			// that GetTooltip applies to its hint text.
			OpenItem(new Item(ctx, this, Settings.Themed, double.NaN), Settings.OpenAction);
		}

		public void Dispose()
		{
			// Dropping the panel and leaving the registry means FindInstance no longer returns
			// this object.
			toolTipContent = null;
			lock(instances)
			{
				instances.Remove(this);
			}
		}

		/// <summary>
		/// The first entry is the IDE for ViewInIDE items, and View otherwise. It is followed by
		/// Open, Open with and Open location. Items not opened in the IDE get the IDE entry last.
		/// Each entry needs the file to exist. View also needs CanView, and Open location needs
		/// only the folder.
		/// </summary>
		public void ContextExecute(MarkerContext ctx)
		{
			menu = Utils.CreateMenu(ctx, Settings.Themed);
			Item item = new Item(ctx, this, Settings.Themed, double.NaN);
			if(null != item)
			{
				bool fileExists = item.FileExists;
				bool fileLocationExists = item.FileLoactionExists;
				string ext = Path.GetExtension(item.FullPath);
				if(item.ViewInIDE)
				{
					menu.Items.Add(CreateMenuItem(OpenActionEnum.OpenInIDE, item, fileExists, MenuItem_OpenInVS));
				}
				else
				{
					menu.Items.Add(CreateMenuItem(OpenActionEnum.View, item, fileExists && item.CanView, MenuItem_View));
				}
				menu.Items.Add(new Separator());
				menu.Items.Add(CreateMenuItem(OpenActionEnum.ShellExecute, item, fileExists, MenuItem_Open));
				menu.Items.Add(CreateMenuItem(OpenActionEnum.OpenWithDialog, item, fileExists, MenuItem_OpenWith));
				menu.Items.Add(CreateMenuItem(OpenActionEnum.OpenLocation, item, fileLocationExists, MenuItem_OpenLocation));
				if(!item.ViewInIDE)
				{
					menu.Items.Add(new Separator());
					menu.Items.Add(CreateMenuItem(OpenActionEnum.OpenInIDE, item, fileExists, MenuItem_OpenInVS));
				}
			}
			menu.IsOpen = menu.Items.Count > 0;
		}
	}
}
