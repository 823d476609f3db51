/*
 * Reshapes the IDE main menu bar: when a stored or live pair of settings is on, entries from the
 * Extensions menu move into the top-level bar and into the Tools menu. After the main window
 * loads, AttachToMainWindow rebuilds the window's data context around a MenuItemSource whose
 * resolver chain (MainMenu, then Model, then Items) swaps the bar's item collection for a
 * MainMenuController. UpdateItems walks the original collection into three lists, and
 * FilteredCollection serves the Tools and Extensions lists back to the IDE. Count and item
 * requests fall through to the wrapped collections while the feature is off or the lists are
 * unbuilt. A change reported by any wrapped collection triggers a full rebuild and an invalidate
 * to subscribers; the code checks throughout that it runs on the UI thread.
 */
namespace DradaVia.VisualAssist
{
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using DradaVia.VisualAssist.Interop;

    /// <summary>
    /// Stands in for the main menu's item collection: it forwards verbs, Close and events to the
    /// wrapped collection and answers count and item queries from its own rebuilt list.
    /// </summary>
    internal class MainMenuController : IVsUICollection, IVsUISimpleDataSource, IVsUIDispatch, IVsUICollectionChangeEvents, IVsUIEventSink
    {
        /// <summary>
        /// Value of UIHelpers.GetItemType for separators; HandleExtensionsMenu splits groups on it
        /// and strips trailing ones.
        /// </summary>
        private const int SeparatorItemType = 0;
        /// <summary>
        /// Value of UIHelpers.GetItemType for submenus; only such items are tested for the Tools,
        /// Extensions and View commands.
        /// </summary>
        private const int MenuItemType = 256;
        /// <summary>
        /// Command that HandleExtensionsMenu leaves out when moving extension entries into Tools.
        /// </summary>
        private const ulong CustomizeMenuCommand = 47244641384ul;

        /// <summary>
        /// Weak so the static settings handler can reach the most recently built controller without
        /// keeping it alive; GetInstance yields null once it has been collected.
        /// </summary>
        private static readonly WeakReference instanceRef = new WeakReference(null);
        /// <summary>
        /// Shared by every controller and FilteredCollection; false makes all of them pass straight
        /// through to the wrapped collections.
        /// </summary>
        private static bool isEnabled = false;

        /// <summary>
        /// Wrapped collection; it stays the source of truth and is re-read on each rebuild.
        /// </summary>
        private readonly IVsUICollection pCollection;
        /// <summary>
        /// Registration with pCollection's change events; zero means not registered, which guards
        /// Close and Disconnect against unregistering twice.
        /// </summary>
        private uint collectionCookie;
        /// <summary>
        /// Subscribers of this controller, with cookies that are independent of pCollection's
        /// cookies.
        /// </summary>
        private readonly ChangeSinks advise;
        /// <summary>
        /// Rebuilt top-level bar; null after Disconnect or DisconnectItems, which switches
        /// get_Count and GetItem back to pass-through.
        /// </summary>
        private List<IVsUIDataSource> menuItems;
        /// <summary>
        /// Separators taken from the Extensions menu, with trailing ones stripped; read by the
        /// Extensions FilteredCollection.
        /// </summary>
        private List<IVsUIDataSource> extensionsItems;
        /// <summary>
        /// Tools entries with moved extension entries inserted before its first separator; read by
        /// the Tools FilteredCollection.
        /// </summary>
        private List<IVsUIDataSource> toolsItems;
        /// <summary>
        /// Wrappers reused across rebuilds as long as they wrap the same COM object.
        /// </summary>
        private MenuItemSource extensionsMenu;
        private MenuItemSource toolsMenu;

        public MainMenuController(IVsUICollection original)
        {
            // Registers itself as the weak singleton, then subscribes to the original collection
            // before building, so changes after construction trigger a rebuild.
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            instanceRef.Target = this;
            pCollection = original;
            this.advise = new ChangeSinks();
            this.pCollection.AdviseCollectionChangeEvents(this, out this.collectionCookie);
            UpdateItems();
        }

        internal static bool IsEnabled
        {
            get { return isEnabled; }
            private set { isEnabled = value; }
        }

        private static MainMenuController GetInstance()
        {
            return instanceRef.Target as MainMenuController;
        }

        #region Startup

        internal static async Task InitializeAsync(AsyncPackage package, CancellationToken cancellationToken)
        {
            // All later window and data-context work needs the UI thread, so the switch comes
            // before any check.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Window mainWindow = Application.Current.MainWindow;
            // Handles both startup orders: if the window is already loaded, the handler runs at
            // once; otherwise it runs on Loaded.
            if (mainWindow.IsLoaded)
            {
                OnMainWindowLoaded(mainWindow, null);
            }
            else
            {
                mainWindow.Loaded += OnMainWindowLoaded;
            }
        }

        /// <summary>
        /// Runs once: it removes itself from Loaded, applies the stored settings right away, then
        /// polls until live settings can be used. A direct call passes the window itself as sender,
        /// which the unsubscribe relies on.
        /// </summary>
        internal static void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            DispatcherTimer timer = null;

            // Declared as a local function so it can reach and clear the timer variable it is
            // attached to.
            void OnTimerTick(object tickSender, EventArgs tickArgs)
            {
                VaSettings settings = VaManagedService.Get()?.Settings;
                if (settings != null && settings.IsAttachedToVA())
                {
                    // Stops and detaches the timer on the first tick that finds attached settings,
                    // so polling ends at that point.
                    timer.Stop();
                    timer.Tick -= OnTimerTick;
                    timer = null;
                    settings.OnSettingsChanged += OnVaSettingsChanged;
                    // The stored values used at load may differ from the live ones; only a
                    // difference is applied here, later changes arrive through the subscription.
                    if (IsEnabled != (settings.VaEnabled && settings.DoOldStyleMainMenu))
                    {
                        OnVaSettingsChanged(settings, EventArgs.Empty);
                    }
                }
            }

            (sender as Window).Loaded -= OnMainWindowLoaded;
            // Stored settings with defaults: enabled defaults to true, the old-style menu to
            // false, so with nothing stored the feature stays off.
            IsEnabled = SettingsAccess.Get().ReadSetting<bool>("Enabled", true) && SettingsAccess.Get().ReadSetting<bool>("DoOldStyleMainMenu", false);
            if (IsEnabled)
            {
                AttachToMainWindow();
            }

            // settings service may not be available yet, so poll until it is
            timer = new DispatcherTimer();
            timer.Tick += OnTimerTick;
            // A 10 ms interval makes the polling run on the dispatcher roughly a hundred times per
            // second until the service answers.
            timer.Interval = TimeSpan.FromMilliseconds(10d);
            timer.Start();
        }

        /// <summary>
        /// When a controller exists, a flip of IsEnabled only needs subscribers to re-query,
        /// because get_Count and GetItem choose between pass-through and the rebuilt list on every
        /// call. Without a controller, attaching is only worth doing when the feature is now on.
        /// </summary>
        private static void OnVaSettingsChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnVaSettingsChanged");
            VaSettings settings = sender as VaSettings;
            if (settings != null)
            {
                IsEnabled = settings.VaEnabled && settings.DoOldStyleMainMenu;
                MainMenuController instance = GetInstance();
                if (instance != null)
                {
                    instance.InvalidateAllItems();
                    return;
                }
                if (IsEnabled)
                {
                    AttachToMainWindow();
                }
            }
        }

        /// <summary>
        /// Replaces the main window's data context with one built through reflection around a
        /// wrapped copy of the old context. Any missing type, method or context returns silently
        /// and leaves the menu as it is.
        /// </summary>
        private static void AttachToMainWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread("AttachToMainWindow");
            if (!IsEnabled)
            {
                return;
            }

            Window mainWindow = Application.Current.MainWindow;
            Type dataSourceType = mainWindow.DataContext?.GetType();
            // Climbs the data context's class hierarchy to the first class named DataSource,
            // because the static factory is looked up on that class and not on the runtime type.
            while (dataSourceType != null && !"DataSource".Equals(dataSourceType.Name))
            {
                dataSourceType = dataSourceType.BaseType;
            }
            if (dataSourceType == null)
            {
                return;
            }

            Type[] parameterTypes = new Type[] { typeof(IVsUIDataSource), typeof(Window), typeof(System.IServiceProvider) };
            // The exact signature (IVsUIDataSource, Window, IServiceProvider) must match,
            // otherwise GetMethod returns null.
            MethodInfo createInstance = dataSourceType.GetMethod("CreateInstance", BindingFlags.Static | BindingFlags.Public, null, parameterTypes, null);
            if (createInstance == null)
            {
                return;
            }

            // The old context becomes the wrapped source; ResolveMainMenu starts the resolver
            // chain that ends in a MainMenuController.
            MenuItemSource mainWindowSource = new MenuItemSource(mainWindow.DataContext as IVsUIDataSource, "MainWindow", ResolveMainMenu);
            object dataContext = createInstance.Invoke(null, new object[] { mainWindowSource, mainWindow, null });
            // Clears the window's private _dataSource field before the new context is assigned,
            // and only if that field exists.
            mainWindow.GetType().GetField("_dataSource", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(mainWindow, null);
            mainWindow.DataContext = dataContext;
        }

        #endregion

        #region IVsUICollection impl

        public int Invoke(string pszInterface, object pvArg, out object pvtResult)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Invoke");
            return pCollection.Invoke(pszInterface, pvArg, out pvtResult);
        }

        public int EnumVerbs(out IVsUIEnumDataSourceVerbs ppEnum)
        {
            ThreadHelper.ThrowIfNotOnUIThread("EnumVerbs");
            return pCollection.EnumVerbs(out ppEnum);
        }

        /// <summary>
        /// Disconnects and drops this controller's subscribers and unregisters from the original
        /// once, then always closes the original, so a second Close still forwards.
        /// </summary>
        public int Close()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Close");
            if (collectionCookie != 0)
            {
                foreach (var change in advise.GetSinks())
                {
                    change.Disconnect(this);
                }
                advise.ClearSinks();

                pCollection.UnadviseCollectionChangeEvents(collectionCookie);
                collectionCookie = 0;
            }

            return pCollection.Close();
        }

        /// <summary>
        /// Example: with the feature on and a rebuilt list of 12 entries, the count is 12 whatever
        /// the original holds; with it off, the original's own count is returned.
        /// </summary>
        public int get_Count(out uint pnCount)
        {
            ThreadHelper.ThrowIfNotOnUIThread("get_Count");
            if (menuItems == null || !IsEnabled)
            {
                return this.pCollection.get_Count(out pnCount);
            }
            pnCount = (uint)menuItems.Count;
            return VSConstants.S_OK;
        }

        public int GetItem(uint nItem, out IVsUIDataSource pVsUIDataSource)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetItem");
            if (menuItems == null || !IsEnabled)
            {
                return this.pCollection.GetItem(nItem, out pVsUIDataSource);
            }
            // The index is not checked; a value at or beyond Count makes the List indexer throw.
            pVsUIDataSource = menuItems[(int)nItem];
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Subscribers register with this controller, not with the original, so they hear the
        /// invalidations that follow each rebuild.
        /// </summary>
        public int AdviseCollectionChangeEvents(IVsUICollectionChangeEvents pAdvise, out uint pCookie)
        {
            return advise.AddSink(pAdvise, out pCookie);
        }

        public int UnadviseCollectionChangeEvents(uint cookie)
        {
            return advise.RemoveSink(cookie);
        }
        #endregion

        #region IVsUISimpleDataSource

        /// <summary>
        /// Clears all lists first so queries made by subscribers during OnInvalidateAllItems fall
        /// through to the original. Subscribers are then told to disconnect and dropped, and the
        /// original registration is removed.
        /// </summary>
        public int Disconnect(IVsUISimpleDataSource pSource)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Disconnect");
            menuItems = null;
            extensionsItems = null;
            toolsItems = null;
            extensionsMenu = null;
            toolsMenu = null;
            foreach (var change in advise.GetSinks())
            {
                change.OnInvalidateAllItems(this);
                change.Disconnect(this);
            }
            advise.ClearSinks();

            if (collectionCookie != 0)
            {
                pCollection.UnadviseCollectionChangeEvents(collectionCookie);
                collectionCookie = 0;
            }

            return VSConstants.S_OK;
        }
        #endregion

        #region IVsUICollectionChangeEvents

        /// <summary>
        /// Every change notice from the original triggers a full rebuild, not an incremental edit.
        /// Exceptions are logged and S_OK is still returned to the caller; the other three handlers
        /// follow the same pattern.
        /// </summary>
        int IVsUICollectionChangeEvents.OnAfterItemAdded(IVsUICollection pColl, uint nNewIndex)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemAdded");
                this.UpdateItems();
            }
            catch (Exception ex)
            {
                UIHelpers.LogException(ex);
            }
            return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnAfterItemRemoved(IVsUICollection pColl, IVsUIDataSource pItem, uint nOldIndex)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemRemoved");
                this.UpdateItems();
            }
            catch (Exception ex)
            {
                UIHelpers.LogException(ex);
            }
            return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnAfterItemReplaced(IVsUICollection pColl, IVsUIDataSource pOldItem, IVsUIDataSource pNewItem, uint nIndex)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemReplaced");
                this.UpdateItems();
            }
            catch (Exception ex)
            {
                UIHelpers.LogException(ex);
            }
            return VSConstants.S_OK;
        }

        int IVsUICollectionChangeEvents.OnInvalidateAllItems(IVsUICollection pColl)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("OnInvalidateAllItems");
                this.UpdateItems();
            }
            catch (Exception ex)
            {
                UIHelpers.LogException(ex);
            }
            return VSConstants.S_OK;
        }

        #endregion

        #region Menu layout

        /// <summary>
        /// Moves the Extensions menu's entries: entries before its first separator go into the
        /// top-level bar at insertIndex, and later entries go into Tools before Tools' first
        /// separator. Separators are collected into extensionsItems. The menu entry itself is not
        /// added to the bar.
        /// </summary>
        private bool HandleExtensionsMenu(IVsUIDataSource item, int insertIndex)
        {
            ThreadHelper.ThrowIfNotOnUIThread("HandleExtensionsMenu");

            // items taken from the extensions menu go before the first separator of the tools menu
            int toolsIndex = 0;
            // toolsIndex ends at the index of the first separator in Tools, or at its Count when
            // Tools has none or has not been read yet, in which case the moved entries start at
            // the front.
            foreach (IVsUIDataSource toolsItem in toolsItems)
            {
                if (UIHelpers.GetItemType(toolsItem) == SeparatorItemType)
                {
                    break;
                }
                toolsIndex++;
            }

            // Asks the submenu to populate its children before they are read.
            UIHelpers.Invoke(item, "UpdateItems", null);
            var comItems = new List<IVsUIDataSource>(UIHelpers.GetItems<IVsUIDataSource>(item));
            bool separatorFound = false;

            for (var c = 0; c < comItems.Count; c++)
            {
                var ditem = comItems[c];
                if (UIHelpers.GetItemType(ditem) == SeparatorItemType)
                {
                    this.extensionsItems.Add(ditem);
                    separatorFound = true;
                }
                else if (!separatorFound && (c + 2) < comItems.Count)
                {
                    this.menuItems.Insert(insertIndex++, ditem);
                }
                else if (!UIHelpers.HasCommand(ditem, CustomizeMenuCommand, "Customize menu...", true))
                {
                    this.toolsItems.Insert(toolsIndex++, ditem);
                }
            }

            // clean up trailing separators
            while (this.extensionsItems.Count > 0 && UIHelpers.GetItemType(this.extensionsItems[this.extensionsItems.Count - 1]) == SeparatorItemType)
            {
                this.extensionsItems.RemoveAt(this.extensionsItems.Count - 1);
            }

            // A new wrapper is made only when the underlying COM object has changed, so the same
            // wrapper object is kept across rebuilds.
            if (this.extensionsMenu == null || !ComUtilities.IsSameComObject(item, this.extensionsMenu.GetOriginal()))
            {
                this.extensionsMenu = new MenuItemSource(item, "ExtensionsMenu", ResolveExtensionsMenuItems);
            }

            return true;
        }

        /// <summary>
        /// Appends the Tools children after any extension entries already inserted and places the
        /// reused Tools wrapper in the bar at Tools' original position. Always returns true.
        /// </summary>
        private bool HandleToolsMenu(IVsUIDataSource item)
        {
            ThreadHelper.ThrowIfNotOnUIThread("HandleToolsMenu");
            UIHelpers.Invoke(item, "UpdateItems", null);
            toolsItems.AddRange(UIHelpers.GetItems<IVsUIDataSource>(item));
            if (toolsMenu == null || !ComUtilities.IsSameComObject(item, toolsMenu.GetOriginal()))
            {
                toolsMenu = new MenuItemSource(item, "ToolsMenu", ResolveToolsMenuItems);
            }
            menuItems.Add(toolsMenu);
            return true;
        }

        /// <summary>
        /// Rebuilds the wrapped main menu items
        /// </summary>
        private void UpdateItems()
        {
            // Lists are replaced, not cleared, so FilteredCollection reads the new lists on its
            // next call.
            ThreadHelper.ThrowIfNotOnUIThread("UpdateItems");
            menuItems = new List<IVsUIDataSource>();
            extensionsItems = new List<IVsUIDataSource>();
            toolsItems = new List<IVsUIDataSource>();

            // Index in menuItems of the View entry; it stays -1 if View is never seen, which makes
            // extension entries go to position 0.
            int viewIndex = -1;
            ulong commandBase = 0ul;

            // Command ids are offsets from a base read from the first submenu. Example: with base
            // B, View is B+2, Tools is B+5 and Extensions is B+17.
            ulong GetCommandId(MenuCommandId id)
            {
                return commandBase + (ulong)id;
            }

            foreach (IVsUIDataSource item in UIHelpers.GetCollectionItems<IVsUIDataSource>(pCollection))
            {
                if (UIHelpers.GetItemType(item) == MenuItemType)
                {
                    // The base is taken once, from the first submenu met, and zero marks it as not
                    // yet read.
                    if (commandBase == 0ul)
                    {
                        commandBase = UIHelpers.GetCommandBase(item);
                    }
                    if (UIHelpers.HasCommand(item, GetCommandId(MenuCommandId.ToolsMenu), "Tools", true))
                    {
                        HandleToolsMenu(item);
                        continue;
                    }
                    if (UIHelpers.HasCommand(item, GetCommandId(MenuCommandId.ExtensionsMenu), "Extensions", true))
                    {
                        // Example: with File, Edit and View already in menuItems, viewIndex is 2,
                        // so moved extension entries start at index 3, right after View.
                        HandleExtensionsMenu(item, viewIndex + 1);
                        continue;
                    }
                    // Only the first View match is recorded.
                    if (viewIndex == -1 && UIHelpers.HasCommand(item, GetCommandId(MenuCommandId.View), "View", true))
                    {
                        viewIndex = menuItems.Count;
                    }
                }
                menuItems.Add(item);
            }

            // Subscribers must re-query because the lists were swapped wholesale.
            InvalidateAllItems();
        }

        private void InvalidateAllItems()
        {
            ThreadHelper.ThrowIfNotOnUIThread("InvalidateAllItems");
            // A subscriber that throws is ignored so that the remaining subscribers are still
            // notified.
            foreach (IVsUICollectionChangeEvents change in advise.GetSinks())
            {
                try
                {
                    change.OnInvalidateAllItems(this);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called by a FilteredCollection on disconnect: nulling the lists turns this controller
        /// and its FilteredCollections into pass-through until the next rebuild.
        /// </summary>
        private void DisconnectItems()
        {
            ThreadHelper.ThrowIfNotOnUIThread("DisconnectItems");
            menuItems = null;
            extensionsItems = null;
            toolsItems = null;
            extensionsMenu = null;
            toolsMenu = null;
            InvalidateAllItems();
        }

        #endregion

        #region Resolvers

        /// <summary>
        /// Last step of the resolver chain: the Items property of the main menu model is replaced
        /// by a new MainMenuController around the original collection, and that controller becomes
        /// the weak singleton. Any other property name passes through unchanged.
        /// </summary>
        internal static IVsUIObject ResolveMainMenuItems(string name, IVsUIObject uiObject)
        {
            if (name == "Items")
            {
                return new NamedUIObject<IVsUICollection>(uiObject, "MainMenuItemsUIObject", items => new MainMenuController(items));
            }
            return uiObject;
        }

        /// <summary>
        /// Middle step: wraps the Model property so that its Items lookups reach
        /// ResolveMainMenuItems.
        /// </summary>
        internal static IVsUIObject ResolveMainMenuModel(string name, IVsUIObject uiObject)
        {
            if (name == "Model")
            {
                return new NamedUIObject<IVsUIDataSource>(uiObject, "MainMenuModelUIObject", model => new MenuItemSource(model, "MainMenuModelSrc", ResolveMainMenuItems));
            }
            return uiObject;
        }

        /// <summary>
        /// First step, used by the window-level wrapper: wraps the MainMenu property so that its
        /// Model lookups reach ResolveMainMenuModel.
        /// </summary>
        internal static IVsUIObject ResolveMainMenu(string name, IVsUIObject uiObject)
        {
            if (name == "MainMenu")
            {
                return new NamedUIObject<IVsUIDataSource>(uiObject, "MainMenuUIObject", menu => new MenuItemSource(menu, "MainMenuSrc", ResolveMainMenuModel));
            }
            return uiObject;
        }

        /// <summary>
        /// Instance method so that the FilteredCollection it builds reads this controller's lists.
        /// </summary>
        private IVsUIObject ResolveExtensionsMenuItems(string name, IVsUIObject uiObject)
        {
            if (name == "Items")
            {
                return new NamedUIObject<IVsUICollection>(uiObject, "ExtensionsMenuItems", CreateExtensionsItems);
            }
            return uiObject;
        }

        private IVsUICollection CreateExtensionsItems(IVsUICollection items)
        {
            return new FilteredCollection(this, items, MenuKind.Extensions);
        }

        private IVsUIObject ResolveToolsMenuItems(string name, IVsUIObject uiObject)
        {
            if (name == "Items")
            {
                return new NamedUIObject<IVsUICollection>(uiObject, "ToolsMenuItems", CreateToolsItems);
            }
            return uiObject;
        }

        private IVsUICollection CreateToolsItems(IVsUICollection items)
        {
            return new FilteredCollection(this, items, MenuKind.Tools);
        }

        #endregion

        /// <summary>
        /// Cookie-keyed subscriber table shared in shape by the controller and FilteredCollection;
        /// add, remove and clear lock the dictionary.
        /// </summary>
        private class ChangeSinks
        {
            private readonly Dictionary<uint, IVsUICollectionChangeEvents> sinks;
            private uint cookieCounter;

            public ChangeSinks()
            {
                sinks = new Dictionary<uint, IVsUICollectionChangeEvents>();
                cookieCounter = 0;
            }

            /// <summary>
            /// Returns the live Values view, not a copy; sinks must not be added or removed while a
            /// caller enumerates it.
            /// </summary>
            public IEnumerable<IVsUICollectionChangeEvents> GetSinks()
            {
                return sinks.Values;
            }

            public void ClearSinks()
            {
                lock (sinks)
                {
                    sinks.Clear();
                }
            }

            public int AddSink(IVsUICollectionChangeEvents pAdvise, out uint pCookie)
            {
                lock (sinks)
                {
                    // Pre-increment makes the first cookie 1, so zero is never handed out as a
                    // cookie.
                    pCookie = ++cookieCounter;
                    sinks.Add(pCookie, pAdvise);
                }
                return VSConstants.S_OK;
            }

            public int RemoveSink(uint cookie)
            {
                lock (sinks)
                {
                    // An unknown cookie is ignored and S_OK is still returned.
                    sinks.Remove(cookie);
                }
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Stands in for the Items collection of the Tools or Extensions menu and serves the
        /// owner's list for its kind; it falls back to the original submenu collection while that
        /// list is null or the feature is off.
        /// </summary>
        private class FilteredCollection : IVsUICollection, IVsUISimpleDataSource, IVsUIDispatch, IVsUICollectionChangeEvents, IVsUIEventSink
        {
            private readonly MenuKind kind;
            private readonly MainMenuController owner;
            private readonly ChangeSinks advise;
            private readonly IVsUICollection pCollection;
            private uint collectionCookie;

            public FilteredCollection(MainMenuController owner, IVsUICollection original, MenuKind kind)
            {
                ThreadHelper.ThrowIfNotOnUIThread(".ctor");
                this.kind = kind;
                this.owner = owner;
                pCollection = original;
                advise = new ChangeSinks();
                // Subscribes to the original submenu collection so that changes there rebuild the
                // whole menu through the owner.
                pCollection.AdviseCollectionChangeEvents(this, out collectionCookie);
            }

            /// <summary>
            /// Reads the owner's field on every call, so a rebuild or DisconnectItems takes effect
            /// immediately; MenuKind.None yields null and thus pass-through.
            /// </summary>
            public IList<IVsUIDataSource> GetFilteredItems()
            {
                switch (kind)
                {
                    case MenuKind.Tools:
                        return owner?.toolsItems;
                    case MenuKind.Extensions:
                        return owner?.extensionsItems;
                    default:
                        return null;
                }
            }

            public int Invoke(string pszInterface, object pvArg, out object pvtResult)
            {
                ThreadHelper.ThrowIfNotOnUIThread("Invoke");
                return pCollection.Invoke(pszInterface, pvArg, out pvtResult);
            }

            public int EnumVerbs(out IVsUIEnumDataSourceVerbs ppEnum)
            {
                ThreadHelper.ThrowIfNotOnUIThread("EnumVerbs");
                return pCollection.EnumVerbs(out ppEnum);
            }

            public int Close()
            {
                ThreadHelper.ThrowIfNotOnUIThread("Close");
                if (collectionCookie != 0)
                {
                    foreach (var change in advise.GetSinks())
                    {
                        change.Disconnect(this);
                    }
                    advise.ClearSinks();
                    pCollection.UnadviseCollectionChangeEvents(collectionCookie);
                    collectionCookie = 0;
                }
                return pCollection.Close();
            }

            public int get_Count(out uint pnCount)
            {
                ThreadHelper.ThrowIfNotOnUIThread("get_Count");
                if (GetFilteredItems() == null || !MainMenuController.IsEnabled)
                {
                    return pCollection.get_Count(out pnCount);
                }
                pnCount = (uint)GetFilteredItems().Count;
                return VSConstants.S_OK;
            }

            public int GetItem(uint nItem, out IVsUIDataSource pVsUIDataSource)
            {
                ThreadHelper.ThrowIfNotOnUIThread("GetItem");
                if (GetFilteredItems() == null || !MainMenuController.IsEnabled)
                {
                    return pCollection.GetItem(nItem, out pVsUIDataSource);
                }
                // The index is not checked against the filtered list, so an out-of-range value
                // throws from the List indexer.
                pVsUIDataSource = GetFilteredItems()[(int)nItem];
                return VSConstants.S_OK;
            }

            public int AdviseCollectionChangeEvents(IVsUICollectionChangeEvents pAdvise, out uint pCookie)
            {
                return advise.AddSink(pAdvise, out pCookie);
            }

            public int UnadviseCollectionChangeEvents(uint cookie)
            {
                return advise.RemoveSink(cookie);
            }

            /// <summary>
            /// Resets the owner's lists first, which puts the whole menu, not just this submenu,
            /// back into pass-through.
            /// </summary>
            public int Disconnect(IVsUISimpleDataSource pSource)
            {
                ThreadHelper.ThrowIfNotOnUIThread("Disconnect");
                owner.DisconnectItems();
                foreach (var change in advise.GetSinks())
                {
                    change.Disconnect(this);
                }
                advise.ClearSinks();
                // The cookie is cleared only when unregistering succeeds, so a later Close can try
                // again.
                if (collectionCookie != 0 && HResultHelper.Succeeded(pCollection.UnadviseCollectionChangeEvents(collectionCookie)))
                {
                    collectionCookie = 0;
                }
                return VSConstants.S_OK;
            }

            /// <summary>
            /// A change in the submenu rebuilds the owner's lists, which this collection reads on
            /// its next call.
            /// </summary>
            int IVsUICollectionChangeEvents.OnAfterItemAdded(IVsUICollection pColl, uint nNewIndex)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemAdded");
                    owner.UpdateItems();
                }
                catch (Exception ex)
                {
                    UIHelpers.LogException(ex);
                }
                return VSConstants.S_OK;
            }

            int IVsUICollectionChangeEvents.OnAfterItemRemoved(IVsUICollection pColl, IVsUIDataSource pItem, uint nOldIndex)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemRemoved");
                    owner.UpdateItems();
                }
                catch (Exception ex)
                {
                    UIHelpers.LogException(ex);
                }
                return VSConstants.S_OK;
            }

            int IVsUICollectionChangeEvents.OnAfterItemReplaced(IVsUICollection pColl, IVsUIDataSource pOldItem, IVsUIDataSource pNewItem, uint nIndex)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread("OnAfterItemReplaced");
                    owner.UpdateItems();
                }
                catch (Exception ex)
                {
                    UIHelpers.LogException(ex);
                }
                return VSConstants.S_OK;
            }

            int IVsUICollectionChangeEvents.OnInvalidateAllItems(IVsUICollection pColl)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread("OnInvalidateAllItems");
                    owner.UpdateItems();
                }
                catch (Exception ex)
                {
                    UIHelpers.LogException(ex);
                }
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Selects which owner list a FilteredCollection serves; None gives pass-through.
        /// </summary>
        private enum MenuKind
        {
            None = 0,
            Tools = 1,
            Extensions = 2,
        }

        /// <summary>
        /// Offsets added to the command base by GetCommandId to recognise top-level menus.
        /// </summary>
        private enum MenuCommandId
        {
            Slot0 = 0,
            Slot1 = 1,
            View = 2,
            Slot3 = 3,
            ToolsMenu = 5,
            Slot5 = 6,
            Slot6 = 8,
            Slot7 = 10,
            ExtensionsMenu = 17,
        }
    }
}
