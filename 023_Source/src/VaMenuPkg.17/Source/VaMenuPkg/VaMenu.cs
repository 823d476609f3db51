/*
 * Replaces the collection of items behind the Visual Studio main menu with a wrapper that can
 * present a rearranged top-level menu list. After the main window loads, reflection swaps the
 * window's DataContext for a new data source whose MainMenu, Model and Items objects are resolved
 * through a chain of converters ending in MainMenuCollectionWrapper. The wrapper rebuilds its own
 * lists from the shell's collection whenever the shell or a submenu reports a change, and it moves
 * children of the Tools and Extensions menus into separate lists that FilteredMenuCollection
 * instances serve as those submenus' items. The static IsOldStyleMenuEnabled flag decides whether
 * these lists or the shell's own collections are served; it is read from stored settings at load
 * and then kept in step with live settings events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.VisualAssist.Interop;
using Task = System.Threading.Tasks.Task;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// Stands in for the shell's main menu item collection: it forwards verbs and actions to the
	/// wrapped collection and re-broadcasts change events to its own sinks after rebuilding its
	/// lists.
	/// </summary>
	internal class MainMenuCollectionWrapper : IVsUICollection, IVsUICollectionChangeEvents
	{
		#region Definitions

		/// <summary>
		/// The shell's collection; every rebuild enumerates it, and it answers count and item
		/// requests whenever the rebuilt list is missing or the flag is off.
		/// </summary>
		private readonly IVsUICollection originalCollection;

		private const int					VISIBILITY_FORCED	= 0;
		private const int					HIDDEN				= 256;

		/// <summary>
		/// Sinks that subscribed to this wrapper; kept apart from the wrapped collection's sinks so
		/// invalidations reach consumers only after a rebuild.
		/// </summary>
		private readonly EventSinkRegistry	connectionPoints;
		/// <summary>
		/// Cookie of this wrapper's own subscription to the wrapped collection; 0 means not
		/// subscribed, so Close and Disconnect unadvise at most once.
		/// </summary>
		private uint						ourCookie;

		/// <summary>
		/// Top-level items served when the flag is on, in display order, with the Tools node
		/// replaced by toolsMenu and the Extensions node left out.
		/// </summary>
		private List<IVsUIDataSource>		itemsList;
		/// <summary>
		/// Children of the Extensions menu with UI type 0; the Extensions FilteredMenuCollection
		/// serves this list.
		/// </summary>
		private List<IVsUIDataSource>		extensionsSubMenu;
		/// <summary>
		/// Children of the Tools menu, later joined by Extensions children that are neither UI type
		/// 0 nor promoted; the Tools FilteredMenuCollection serves this list.
		/// </summary>
		private List<IVsUIDataSource>		hackedOemCommandBarsItems;
		/// <summary>
		/// Kept across rebuilds and replaced only when the underlying COM node changes, so
		/// consumers keep seeing the same wrapper object.
		/// </summary>
		private CachedDataSource			extensionsMenu;
		private CachedDataSource			toolsMenu;

		/// <summary>
		/// Picks which of the owner's lists a FilteredMenuCollection serves; None maps to no list,
		/// so every call falls through to the wrapped collection.
		/// </summary>
		private enum MenuKind : int
		{
			None		= 0,
			Tools		= 1,
			Extensions	= 2,
		}

		// Offsets of the top-level menu ids from the id of the first hidden menu.
		private enum MenuItemOffset : int
		{
			File		= 0,
			Edit		= 1,
			View		= 2,
			Project		= 3,
			Tools		= 5,
			Test		= 6,
			Window		= 8,
			Help		= 10,
			Extensions	= 17,
		}

		#endregion Definitions


		/// <summary>
		/// Weak so the static slot does not keep a wrapper alive after the shell drops it; each new
		/// wrapper overwrites the previous target.
		/// </summary>
		private static readonly WeakReference s_instance = new WeakReference(null);

		private static MainMenuCollectionWrapper GetThis() { return s_instance.Target as MainMenuCollectionWrapper; }

		/// <summary>
		/// True only when both the enabled setting and the old-style menu setting are on; every
		/// get_Count and GetItem in this file checks it on each call, so toggling it takes effect
		/// at the next re-query.
		/// </summary>
		internal static bool IsOldStyleMenuEnabled { get; private set; }


		/// <summary>
		/// Registers for change events before the first UpdateItems, so the lists exist from the
		/// start and any later shell change triggers a rebuild.
		/// </summary>
		public MainMenuCollectionWrapper(IVsUICollection originalCollection) // Ctor
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			s_instance.Target  = this;
			this.originalCollection = originalCollection;
			this.connectionPoints = new EventSinkRegistry();
			this.originalCollection.AdviseCollectionChangeEvents(this, out this.ourCookie);
			UpdateItems();
		}

		#region IVsUICollection implementation

		public int Invoke(string bstrActionID, object punkActionArgs, out object ppunkActionResult)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			return this.originalCollection.Invoke(bstrActionID, punkActionArgs, out ppunkActionResult);
		}

		public int EnumVerbs(out IVsUIEnumDataSourceVerbs ppEnum)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			return this.originalCollection.EnumVerbs(out ppEnum);
		}

		/// <summary>
		/// Disconnects and drops downstream sinks, unsubscribes from the wrapped collection if
		/// still subscribed, and then closes the wrapped collection itself.
		/// </summary>
		public int Close()
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			if (this.ourCookie != 0)
			{
				foreach (var sink in this.connectionPoints.Sinks)
				{
					sink.Disconnect(this);
				}
				this.connectionPoints.ClearSinks();
				this.originalCollection.UnadviseCollectionChangeEvents(this.ourCookie);
				this.ourCookie = 0;
			}

			return this.originalCollection.Close();
		}

		/// <summary>
		/// Falls back to the shell's count both when the flag is off and after Disconnect or
		/// DisconnectItems has cleared the lists.
		/// </summary>
		public int get_Count(out uint pnCount)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			if (this.itemsList == null ||
				!IsOldStyleMenuEnabled)
			{
				return this.originalCollection.get_Count(out pnCount);
			}
			pnCount = (uint)this.itemsList.Count;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Must use the same source as get_Count, since an index is only valid against the count it
		/// was paired with.
		/// </summary>
		public int GetItem(uint nItem, out IVsUIDataSource pVsUIDataSource)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			if (this.itemsList == null ||
				!IsOldStyleMenuEnabled)
			{
				return this.originalCollection.GetItem(nItem, out pVsUIDataSource);
			}

			pVsUIDataSource = this.itemsList[(int)nItem];
			return VSConstants.S_OK;
		}

        #endregion IVsUICollection implementation

        #region IVsUICollectionChangeEvents implementation

        /// <summary>
        /// Cookies come from EventSinkRegistry, so they count up from 1 per wrapper and are never
        /// 0.
        /// </summary>
        public int AdviseCollectionChangeEvents(IVsUICollectionChangeEvents pAdvise, out uint pCookie)
		{
			return this.connectionPoints.AddSink(pAdvise, out pCookie);
		}

		public int UnadviseCollectionChangeEvents(uint cookie)
		{
			return this.connectionPoints.RemoveSink(cookie);
		}

		/// <summary>
		/// Called by the wrapped source: clears every list so requests fall back to it, tells each
		/// sink to invalidate and then disconnect, and unsubscribes if still subscribed.
		/// </summary>
		public int Disconnect(IVsUISimpleDataSource pSource)
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			this.itemsList = null;
			this.extensionsSubMenu = null;
			this.hackedOemCommandBarsItems = null;
			this.extensionsMenu = null;
			this.toolsMenu = null;

			foreach (var sink in this.connectionPoints.Sinks)
			{
				sink.OnInvalidateAllItems(this);
				sink.Disconnect(this);
			}
			this.connectionPoints.ClearSinks();

			if (this.ourCookie != 0)
			{
				this.originalCollection.UnadviseCollectionChangeEvents(this.ourCookie);
				this.ourCookie = 0;
			}

			return VSConstants.S_OK;
		}

        /// <summary>
        /// The four change handlers each rebuild all lists from scratch, since any shift in the
        /// shell's collection can move the Tools, Extensions or View nodes.
        /// </summary>
        int IVsUICollectionChangeEvents.OnAfterItemAdded(IVsUICollection pCol, uint nIndex)
        {
            try
			{
				// Returning an error to VS does fun things -- don't let any exceptions propagate.
				ThreadHelper.ThrowIfNotOnUIThread();
                this.UpdateItems();
            }
			catch (Exception ex)
			{
				VsUIExtensions.LogException(ex);
			}
			return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnAfterItemRemoved(IVsUICollection pCol, IVsUIDataSource pUnkItem, uint nIndex)
        {
            try
			{
				// Returning an error to VS does fun things -- don't let any exceptions propagate.
				ThreadHelper.ThrowIfNotOnUIThread();
                this.UpdateItems();
			}
			catch (Exception ex)
			{
				VsUIExtensions.LogException(ex);
			}
			return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnAfterItemReplaced(IVsUICollection pCol, IVsUIDataSource pUnkOld, IVsUIDataSource pUnkNew, uint nIndex)
        {
            try
			{
				// Returning an error to VS does fun things -- don't let any exceptions propagate.
				ThreadHelper.ThrowIfNotOnUIThread();
                this.UpdateItems();
			}
			catch (Exception ex)
			{
				VsUIExtensions.LogException(ex);
			}
			return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnInvalidateAllItems(IVsUICollection pCol)
        {
            try
			{
				// Returning an error to VS does fun things -- don't let any exceptions propagate.
				ThreadHelper.ThrowIfNotOnUIThread();
				this.UpdateItems();
			}
			catch (Exception ex)
			{
				VsUIExtensions.LogException(ex);
			}
			return VSConstants.S_OK;
        }

		#endregion IVsUICollectionChangeEvents implementation

		/// <summary>
		/// Clears the lists without unsubscribing, so later requests use the shell's collection
		/// until a change event calls UpdateItems again.
		/// </summary>
		private void DisconnectItems()
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			this.itemsList = null;
			this.extensionsSubMenu = null;
			this.hackedOemCommandBarsItems = null;
			this.extensionsMenu = null;
			this.toolsMenu = null;

			InvalidateAllItems();
		}

        //-------------------------------------------------------------------

        #region *** IVsUIDataSource Factories to attach to the actual main menu ***

		//----------------------------------------------------------------------------------
		//Wrap the MainMenu object of the main window
		internal static IVsUIObject ResolveMainMenuObject(string name, IVsUIObject baseObject)
		{
			// First link of the converter chain: only the "MainMenu" object is wrapped, and its
			// data source in turn resolves "Model" through ResolveModelObject.
			if (name == "MainMenu")
				return new ConvertedUIObject<IVsUIDataSource>(baseObject, "MainMenuUIObject", obj =>
				{
					return (new CachedDataSource(obj, "MainMenuSrc", ResolveModelObject));
				});
			return baseObject;
		}

		//----------------------------------------------------------------------------------
		//Intercept the model of the main menu
		internal static IVsUIObject ResolveModelObject(string name, IVsUIObject baseObject)
		{
			// Second link: wraps the menu model so that its "Items" object is resolved through
			// ResolveItemsObject.
			if (name == "Model")
				return new ConvertedUIObject<IVsUIDataSource>(baseObject, "MainMenuModelUIObject", obj =>
				{
					return (new CachedDataSource(obj, "MainMenuModelSrc", ResolveItemsObject));
				});
			return baseObject;
		}

		//----------------------------------------------------------------------------------
		//Attach our own implementation of the IVsUICollection interface to the main menu items.
		internal static IVsUIObject ResolveItemsObject(string name, IVsUIObject baseObject)
		{
			// Last link: the model's Items collection becomes a MainMenuCollectionWrapper, and
			// each new wrapper becomes the one s_instance points to.
			if (name == "Items")
				return new ConvertedUIObject<IVsUICollection>(baseObject, "MainMenuItemsUIObject", obj =>
				{
					return (new MainMenuCollectionWrapper(obj));
				});
			return baseObject;
		}

        #region *** IDataSource Extensions Menu Factory ***

        //----------------------------------------------------------------------------------
        //Intercept the items of the Extensions menu
        private IVsUIObject VaExtensionsSubmenuFactory(string name, IVsUIObject baseObject)
		{
			// Resolver given to the extensionsMenu data source; only its "Items" object is
			// swapped, so every other property comes from the shell's node.
			if (name == "Items")
				return new ConvertedUIObject<IVsUICollection>(baseObject, "ExtensionsMenuItems", ExtensionsMenuModelObjectItemsFactory);
			return baseObject;
		}

		//----------------------------------------------------------------------------------
		//Attach our implementation of the IVsUICollection interface to the items.
		private IVsUICollection ExtensionsMenuModelObjectItemsFactory(IVsUICollection baseObject)
		{
			// Serves extensionsSubMenu while the owner's lists exist and the flag is on.
			return new FilteredMenuCollection(this, baseObject, MenuKind.Extensions);
		}

        #endregion *** IDataSource Extensions Menu Factory ***

        #region *** IDataSource Tools Menu Factory ***

		/// <summary>
		/// Each sink is notified in its own try block, so a sink that throws does not keep the rest
		/// from hearing of the change.
		/// </summary>
		private void InvalidateAllItems()
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			foreach (var sink in this.connectionPoints.Sinks)
			{
				try
				{
					sink.OnInvalidateAllItems(this);
				}
				catch (Exception) { } // Server may have disappeared.
			}
		}

		// Intercept the items of the Tools menu
		private IVsUIObject VaToolsSubmenuItemsModelFactory(string name, IVsUIObject modelObject)
		{
			// Resolver given to the toolsMenu data source; its "Items" become a
			// FilteredMenuCollection over hackedOemCommandBarsItems.
			if (name == "Items")
				return new ConvertedUIObject<IVsUICollection>(modelObject, "ToolsMenuItems", VaMenuModelObjectItemsFactory);
			return modelObject;
		}

		private IVsUICollection VaMenuModelObjectItemsFactory(IVsUICollection parent)
		{
			return new FilteredMenuCollection(this, parent, MenuKind.Tools);
		}

        #endregion *** IDataSource Tools Menu Factory ***

        #endregion *** IVsUIDataSource Factories to attach to the actual main menu ***

        //-------------------------------------------------------------------

        private bool HandleExtensionsMenu(IVsUIDataSource node, int newItemIndex)
		{
			// Splits the Extensions menu's children three ways: UI type 0 items into
			// extensionsSubMenu, earlier items onto the top level just after View, and later items
			// into the Tools list.
			ThreadHelper.ThrowIfNotOnUIThread();

			// Our index in the list might be different from the one that VS tries to insert at.  That's fine, we need to
			// place ours in between Analyze and the list of extensions.
			int insertIndex = 0;

			// insertIndex ends at the first UI type 0 item in the Tools list, or at its end if it
			// has none; with the Tools children [A, B, type 0, C] it is 2.
			foreach (IVsUIDataSource item in this.hackedOemCommandBarsItems)
			{
				if (VsUIExtensions.GetUIType(item) == 0)
					break;

				++insertIndex;
			}

			// This triggers the shell to create the appropriate sub-menu object(s).
			VsUIExtensions.Invoke(node, "UpdateItems", null);

			// Find any existing items which need to move.
			List<IVsUIDataSource> extensionItems = new List<IVsUIDataSource>(VsUIExtensions.GetItems<IVsUIDataSource>(node));

			bool foundExtensions = false;

			// Before the first UI type 0 child only indexes below Count - 2 are promoted, so with
			// 5 children at most indexes 0 to 2 go to the top level; the rest go to the Tools list
			// unless they match the given id or "Customize menu...".
			for (int newIndex = 0; newIndex < extensionItems.Count; ++newIndex)
			{
				IVsUIDataSource child = extensionItems[newIndex];
				if (VsUIExtensions.GetUIType(child) == 0)
				{
					// This is an extension.  Move it to be with the other menus.
					this.extensionsSubMenu.Add(child);
					foundExtensions = true;
				}
				else if (!foundExtensions && newIndex + 2 < extensionItems.Count)
					// We haven't hit the extensions yet.
					this.itemsList.Insert(newItemIndex++, child);
				else if (!VsUIExtensions.MatchesIdOrText(child, 0xB00000468UL, "Customize menu...", true))  // Skip "Customize menu...".
					// We've hit the extensions already -- move the other items in there.
					this.hackedOemCommandBarsItems.Insert(insertIndex++, child);
			}

			// Clean out any separators from the bottom of our extension list.
			while (this.extensionsSubMenu.Count > 0
				&& VsUIExtensions.GetUIType(this.extensionsSubMenu[this.extensionsSubMenu.Count - 1]) == 0)
						this.extensionsSubMenu.RemoveAt(this.extensionsSubMenu.Count - 1);

			// Reused while the node is the same COM object, so the submenu's wrapper survives
			// rebuilds.
			if (this.extensionsMenu == null ||
				!ComUtilities.IsSameComObject(node, this.extensionsMenu.GetInnerSource()))
			{
				this.extensionsMenu = new CachedDataSource(node, "ExtensionsMenu", VaExtensionsSubmenuFactory);
            }

			return true;
		}

        /// <summary>
        /// Flattens the Tools menu: its current children are saved for the Tools submenu, and the
        /// node is replaced in the top level by the cached toolsMenu wrapper.
        /// </summary>
        private bool HandleToolsMenu(IVsUIDataSource node)
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			// This triggers the shell to create the appropriate sub-menu object(s).
			VsUIExtensions.Invoke(node, "UpdateItems", null);

			// Keep track of what the VS is adding, so we can add it again later in a submenu.
			this.hackedOemCommandBarsItems.AddRange(VsUIExtensions.GetItems<IVsUIDataSource>(node));

			// Same reuse rule as extensionsMenu: a new wrapper only when the shell hands over a
			// different node.
			if (this.toolsMenu == null ||
				!ComUtilities.IsSameComObject(node, this.toolsMenu.GetInnerSource()))
			{
				this.toolsMenu = new CachedDataSource(node, "ToolsMenu", VaToolsSubmenuItemsModelFactory);
			}
			// The wrapper takes the Tools node's place in the top-level order, because UpdateItems
			// skips adding the node itself when this returns true.
			this.itemsList.Add(this.toolsMenu);

			return true;
		}

		/// <summary>
		/// Rebuilds all three lists from the shell's collection and then invalidates the sinks;
		/// HandleExtensionsMenu counts over the Tools list, so it only sees the moved Tools
		/// children when Tools comes earlier in the collection.
		/// </summary>
		private void UpdateItems()
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			this.itemsList = new List<IVsUIDataSource>();
			this.extensionsSubMenu = new List<IVsUIDataSource>();
			this.hackedOemCommandBarsItems = new List<IVsUIDataSource>();

			// Stays -1 until View is found, so an Extensions node seen before View has its items
			// inserted from index 0.
			int viewMenuIndex = -1;
			ulong itemId = 0;
			foreach (IVsUIDataSource node in VsUIExtensions.AsEnumerable<IVsUIDataSource>(this.originalCollection))
			{
				// Only items of UI type 256 are checked against the top-level menus; every other
				// item is copied through in order.
				if (VsUIExtensions.GetUIType(node) == HIDDEN)
				{
					// The first such item's model id is the base for all offsets: with a base of
					// 100, View is 102, Tools is 105 and Extensions is 117.
					if (itemId == 0)
						itemId = VsUIExtensions.GetModelId(node);

                    // A match on either the computed id or the text "Tools" is enough.
                    if (VsUIExtensions.MatchesIdOrText(node, VAID(MenuItemOffset.Tools), "Tools", true) && HandleToolsMenu(node))
                        continue;

                    // Passing viewMenuIndex + 1 inserts the promoted items right after View, one
                    // after another.
                    if (VsUIExtensions.MatchesIdOrText(node, VAID(MenuItemOffset.Extensions), "Extensions", true) && HandleExtensionsMenu(node, viewMenuIndex + 1))
						continue; // Don't add the submenu.

					// Set once, to the index View will have in itemsList once the line below adds
					// it.
					if (viewMenuIndex == -1)
					{
						if (VsUIExtensions.MatchesIdOrText(node, VAID(MenuItemOffset.View), "View", true)) // The sub-menu is immediately after View.
						{
							viewMenuIndex = this.itemsList.Count;
						}
					}
				}

				// Reached by every node except the Tools and Extensions nodes handled above.
				this.itemsList.Add(node);
			}

            // Sinks re-query count and items after this, which now come from the new lists.
            InvalidateAllItems();

			// Reads itemId at call time, so ids are offsets from whichever hidden item came first
			// in this pass.
			ulong VAID(MenuItemOffset offset)
			{
				return itemId + (ulong)offset;
			}
        }

        /// <summary>
        /// Receives live settings changes and recomputes the flag from them.
        /// </summary>
        private static void OnVaSettingsChanged(object sender, EventArgs e)
        {
			ThreadHelper.ThrowIfNotOnUIThread();

			if (sender is VaSettings vaSettings)
			{
				IsOldStyleMenuEnabled = (vaSettings.VaEnabled && vaSettings.DoOldStyleMainMenu);

				// A live wrapper only needs its sinks invalidated, since its count and item
				// requests already check the flag.
				MainMenuCollectionWrapper theMenu = MainMenuCollectionWrapper.GetThis();
				if (theMenu != null)
				{
					theMenu.InvalidateAllItems();
				}
				else if (IsOldStyleMenuEnabled)
				{
					// With no wrapper yet, the main window is wired up now that the menu has been
					// turned on.
					AttachToMainWindow();
				}
			}
		}

		#region *** Vanilla VS integration ********************************************

		/// <summary>
		/// Runs the setup on the main thread, directly if the window is loaded or once its Loaded
		/// event fires.
		/// </summary>
		internal static async Task InitializeAsync(AsyncPackage package, CancellationToken cancellationToken)
        {
			await package.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

			// The switch may complete after cancellation; returning here skips any window setup.
			if (cancellationToken.IsCancellationRequested)
				return;

			var dataMenu = Application.Current.MainWindow;

			if (dataMenu.IsLoaded)
			{
				OnMainWindowLoaded(dataMenu, null);
			}
			else
			{
				dataMenu.Loaded += OnMainWindowLoaded;
			}
		}

		// Just used as an entry point to shunt our changes into the UI at some startup phase.
		internal static void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
			// Unhooking is harmless when this was called directly rather than from the event.
			var window = sender as Window;
			window.Loaded -= OnMainWindowLoaded;

			// Defaults are enabled on and old-style menu off, so with no stored values the shell's
			// menu is left alone.
			bool enabled = SettingsProvider.bd().ReadSetting<bool>("Enabled", true) && SettingsProvider.bd().ReadSetting<bool>("DoOldStyleMainMenu", false);

			IsOldStyleMenuEnabled = enabled;

			if (IsOldStyleMenuEnabled)
				AttachToMainWindow();

			// Poll until the settings are available.
			var timer = new System.Windows.Threading.DispatcherTimer();

			// Polls every 10 ms until the live settings object reports it is attached, then stops,
			// subscribes to settings changes, and runs the change handler once if the live values
			// differ from those read at load.
			void OnTimerTick(object s, EventArgs ee)
			{
				var vaSettings = VaManagedService.Get()?.Settings;
				if (vaSettings != null && vaSettings.IsAttachedToVA())
				{
					timer.Stop();
					timer.Tick -= OnTimerTick;
					// The local function captures timer, so nulling it drops this closure's
					// reference to the stopped timer.
					timer = null;
					vaSettings.OnSettingsChanged += OnVaSettingsChanged;
					if (IsOldStyleMenuEnabled != (vaSettings.VaEnabled && vaSettings.DoOldStyleMainMenu))
						OnVaSettingsChanged(vaSettings, EventArgs.Empty);
				}
			}

			timer.Tick += OnTimerTick;
			timer.Interval = TimeSpan.FromMilliseconds(10);
			timer.Start();
		}

		private static void AttachToMainWindow()
		{
			ThreadHelper.ThrowIfNotOnUIThread();

			// Checked again because settings events can call this too, and only an enabled menu
			// should be wired in.
			if (IsOldStyleMenuEnabled)
			{
				var dataSource = System.Windows.Application.Current.MainWindow;
				Type dsType = dataSource.DataContext?.GetType();
				// Walks up from the DataContext's runtime type to the first base class named
				// "DataSource"; if none is found nothing is changed.
				while (dsType != null && !"DataSource".Equals(dsType.Name))
				{
					dsType = dsType.BaseType;
				}
				if (dsType != null &&
					"DataSource".Equals(dsType.Name))
				{
					// Looks for a public static CreateInstance taking a data source, a window and
					// a service provider; without it the window keeps its DataContext.
					var m = dsType.GetMethod("CreateInstance",
											System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
											null /*binder*/, new[] { typeof(IVsUIDataSource), typeof(Window), typeof(IServiceProvider) },
											null /*ModifierList*/);
					if (m != null)
					{
						// The current DataContext is wrapped so the new instance resolves MainMenu
						// through the converter chain; the service provider argument is passed as
						// null.
						var src = new CachedDataSource(dataSource.DataContext as IVsUIDataSource, "MainWindow", ResolveMainMenuObject);
						var obj = m.Invoke(null, new object[] { src, dataSource, null });
						// If the window type has no private "_dataSource" field, this step is
						// skipped and the DataContext is still replaced.
						var field = dataSource.GetType().GetField("_dataSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
						field?.SetValue(dataSource, null);
						dataSource.DataContext = obj;
					}
				}
			}
		}

        #endregion *** Vanilla VS integration ********************************************

		#region Helper classes

		/// <summary>
		/// Hands out cookies and keeps the sinks for one collection; adding, removing and clearing
		/// lock the dictionary.
		/// </summary>
		private class EventSinkRegistry
		{
			private readonly Dictionary<uint, IVsUICollectionChangeEvents> sinks;
			/// <summary>
			/// Pre-incremented, so the first cookie is 1 and 0 stays free as the "not subscribed"
			/// value used by the ourCookie checks.
			/// </summary>
			private uint lastCookie;

			public EventSinkRegistry()
			{
				this.sinks = new Dictionary<uint, IVsUICollectionChangeEvents>();
				this.lastCookie = 0;
			}

			public IEnumerable<IVsUICollectionChangeEvents> Sinks
			{
				get { return this.sinks.Values; }
			}

			public void ClearSinks()
			{
				lock (this.sinks)
				{
					this.sinks.Clear();
				}
			}

			public int AddSink(IVsUICollectionChangeEvents sink, out uint cookie)
			{
				lock (this.sinks)
				{
					cookie = ++this.lastCookie;
					this.sinks.Add(cookie, sink);
				}
				return VSConstants.S_OK;
			}

			public int RemoveSink(uint cookie)
			{
				lock (this.sinks)
				{
					// An unknown cookie is ignored and S_OK is still returned.
					this.sinks.Remove(cookie);
				}
				return VSConstants.S_OK;
			}
		}

		/// <summary>
		/// Serves the Tools or Extensions submenu's items from the owner's lists, falling back to
		/// the shell's collection like the main wrapper does.
		/// </summary>
		private class FilteredMenuCollection : IVsUICollection, IVsUICollectionChangeEvents
		{
			private readonly MenuKind					kind;
			private readonly MainMenuCollectionWrapper	owner;
			private readonly EventSinkRegistry			connectionPoints;
			private readonly IVsUICollection			originalCollection;
			/// <summary>
			/// 0 means not subscribed; Disconnect clears it only when the unadvise call succeeds.
			/// </summary>
			private uint								ourCookie;

			public FilteredMenuCollection(MainMenuCollectionWrapper owner, IVsUICollection originalCollection, MenuKind kind)
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				this.kind = kind;
				this.owner = owner;
				this.originalCollection = originalCollection;
				this.connectionPoints = new EventSinkRegistry();
				this.originalCollection.AdviseCollectionChangeEvents(this, out this.ourCookie);
			}

			/// <summary>
			/// Reads the owner's current list on each access, so after a rebuild or clear this
			/// shows the new list or null at once.
			/// </summary>
			public IList<IVsUIDataSource> Items
			{
				get
				{
					switch (this.kind)
					{
						case MenuKind.Tools:
							return this.owner?.hackedOemCommandBarsItems;
						case MenuKind.Extensions:
							return this.owner?.extensionsSubMenu;
					}
					return null;
				}
			}

			public int Invoke(string bstrActionID, object punkActionArgs, out object ppunkActionResult)
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				return this.originalCollection.Invoke(bstrActionID, punkActionArgs, out ppunkActionResult);
			}

			public int EnumVerbs(out IVsUIEnumDataSourceVerbs ppEnum)
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				return this.originalCollection.EnumVerbs(out ppEnum);
			}

			public int Close()
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				if (this.ourCookie != 0)
				{
					foreach (var sink in this.connectionPoints.Sinks)
					{
						sink.Disconnect(this);
					}
					this.connectionPoints.ClearSinks();
					this.originalCollection.UnadviseCollectionChangeEvents(this.ourCookie);
					this.ourCookie = 0;
				}
				return this.originalCollection.Close();
			}

			public int get_Count(out uint pnCount)
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				// Null Items means the owner has cleared its lists, so the shell's submenu
				// collection answers instead.
				if (this.Items == null ||
					!IsOldStyleMenuEnabled)
				{
					return this.originalCollection.get_Count(out pnCount);
				}
				pnCount = (uint)this.Items.Count;
				return VSConstants.S_OK;
			}

			public int GetItem(uint nItem, out IVsUIDataSource pVsUIDataSource)
			{
				ThreadHelper.ThrowIfNotOnUIThread();
				if (this.Items == null ||
					!IsOldStyleMenuEnabled)
				{
					return this.originalCollection.GetItem(nItem, out pVsUIDataSource);
				}
				pVsUIDataSource = this.Items[(int)nItem];
				return VSConstants.S_OK;
			}

			public int AdviseCollectionChangeEvents(IVsUICollectionChangeEvents pAdvise, out uint pCookie)
			{
				return this.connectionPoints.AddSink(pAdvise, out pCookie);
			}

			public int UnadviseCollectionChangeEvents(uint cookie)
			{
				return this.connectionPoints.RemoveSink(cookie);
			}

			public int Disconnect(IVsUISimpleDataSource pSource)
			{
				ThreadHelper.ThrowIfNotOnUIThread();

				// Clears the owner's lists and invalidates the main menu's sinks before this
				// submenu's own sinks are disconnected.
				this.owner.DisconnectItems();

				foreach (var sink in this.connectionPoints.Sinks)
				{
					sink.Disconnect(this);
				}
				this.connectionPoints.ClearSinks();

				if (this.ourCookie != 0 &&
					HResult.IsSuccess(this.originalCollection.UnadviseCollectionChangeEvents(this.ourCookie)))
				{
					this.ourCookie = 0;
				}

				return VSConstants.S_OK;
			}

			/// <summary>
			/// A change in either submenu rebuilds the whole main menu, since submenu items are
			/// moved between the top level and both submenus.
			/// </summary>
			int IVsUICollectionChangeEvents.OnAfterItemAdded(IVsUICollection pCol, uint nIndex)
			{
				try
				{
					// Returning an error to VS does fun things -- don't let any exceptions propagate.
					ThreadHelper.ThrowIfNotOnUIThread();
					this.owner.UpdateItems();
				}
				catch (Exception ex)
				{
					VsUIExtensions.LogException(ex);
				}
				return VSConstants.S_OK;
			}

			int IVsUICollectionChangeEvents.OnAfterItemRemoved(IVsUICollection pCol, IVsUIDataSource pUnkItem, uint nIndex)
			{
				try
				{
					// Returning an error to VS does fun things -- don't let any exceptions propagate.
					ThreadHelper.ThrowIfNotOnUIThread();
					this.owner.UpdateItems();
				}
				catch (Exception ex)
				{
					VsUIExtensions.LogException(ex);
				}
				return VSConstants.S_OK;
			}

			int IVsUICollectionChangeEvents.OnAfterItemReplaced(IVsUICollection pCol, IVsUIDataSource pUnkOld, IVsUIDataSource pUnkNew, uint nIndex)
			{
				try
				{
					// Returning an error to VS does fun things -- don't let any exceptions propagate.
					ThreadHelper.ThrowIfNotOnUIThread();
					this.owner.UpdateItems();
				}
				catch (Exception ex)
				{
					VsUIExtensions.LogException(ex);
				}
				return VSConstants.S_OK;
			}

			int IVsUICollectionChangeEvents.OnInvalidateAllItems(IVsUICollection pCol)
			{
				try
				{
					// Returning an error to VS does fun things -- don't let any exceptions propagate.
					ThreadHelper.ThrowIfNotOnUIThread();
					this.owner.UpdateItems();
				}
				catch (Exception ex)
				{
					VsUIExtensions.LogException(ex);
				}
				return VSConstants.S_OK;
			}
		}

		#endregion Helper classes
    }
}
