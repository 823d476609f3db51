/*
 * Keeps a lazily built, name-keyed registry of options pages and a registry of WPF element
 * relations. Collect scans this assembly for types that carry a page class attribute and merges
 * the constants type and the GUI type that share a page name into one PageContext. Load creates a
 * PageControl for every entry that has a GUI type, and Unload cleans those controls up. The last
 * active page name is cached in a static field and stored in the registry as a page index.
 * Relation uses attached properties to group one parent and any number of children under a shared
 * string key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VAOpsWinNet
{
    #region PageContext

    public class PageContext
    {
        /// <summary>
        /// Lazy runs Collect once, on the first read of Value, so every static member shares the
        /// same dictionary.
        /// </summary>
        private static readonly System.Lazy<Dictionary<string, PageContext>> _cache = 
            new System.Lazy<Dictionary<string, PageContext>>(Collect);

        /// <summary>
        /// Null or empty means the name is not resolved yet, and the LastActiveOptionsPage getter
        /// resolves it on its next read.
        /// </summary>
        private static string _lastActivePage = null;

        public readonly string PageName;
        public string HtmlHelpDir;
        public Type PageType;
        public Type ConstantsType;
        /// <summary>
        /// Null until Load creates it, and reset to null by Unload.
        /// </summary>
        public PageControl PageContent;
        public bool ContentFinalized;

        public static bool IsLoaded { get; private set; } = false;

        /// <summary>
        /// The IsValueCreated check keeps Unload from starting an assembly scan just to clean up.
        /// The finally block clears IsLoaded even if a PageCleanupInternal call throws, but the
        /// exception still propagates and later pages are not visited.
        /// </summary>
        public static void Unload()
        {
            try
            {
                if (_cache.IsValueCreated)
                {
                    foreach (var data in _cache.Value.Values)
                    {
                        if (data.PageContent != null)
                        {
                            data.PageContent.PageCleanupInternal();
                            data.PageContent = null;
                        }
                    }
                }
            }
            finally
            {
                IsLoaded = false;
            }
        }

        public static void Load(OptionsDataContext odc)
        {
            // Clearing the field first lets the options context supply an override through the ref
            // argument. If the context leaves it null or empty, the next getter read falls back to
            // the registry.
            _lastActivePage = null;
            odc.GetActivePageOverride(ref _lastActivePage);

            IsLoaded = true;
            foreach (var pair in _cache.Value)
            {
                if (pair.Value.PageType != null)
                {
                    // Any control left from an earlier Load is cleaned up before it is replaced,
                    // so calling Load twice does not leave a stale page behind.
                    pair.Value.PageContent?.PageCleanupInternal();
                    // The as cast leaves PageContent null if the GUI type does not derive from
                    // PageControl.
                    pair.Value.PageContent = Activator.CreateInstance(pair.Value.PageType) as PageControl;
                }
            }
        }

        /// <summary>
        /// Builds one entry per distinct page name, so a Constants type and a GUI type with the
        /// same name end up in one PageContext. If two types of the same kind share a name, the one
        /// that GetTypes returns later overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, PageContext> Collect()
        {
            var dict = new Dictionary<string, PageContext>();

            foreach (var type in typeof(PageContext).Assembly.GetTypes())
            {
                var attr = PageClassAttribute.GetFromType(type);
                if (attr != null)
                {
                    PageContext data;
                    if (!dict.TryGetValue(attr.PageName, out data))
                        dict[attr.PageName] = data = new PageContext(attr.PageName);

                    data.ContentFinalized = false;

                    switch (attr.RelationKind)
                    {
                        case PageClassKind.Constants:
                            data.ConstantsType = type;
                            break;

                        case PageClassKind.GUI:
                            try {
                                data.PageType = type;
                            } catch (Exception) { }
                            break;
                    }
                }
            }

            return dict;
        }

        public PageContext(string name)
        {
            PageName = name;
            // The help directory is looked up once here and is not refreshed afterwards.
            OptionsHelp.TryGetFromPageName(name, out HtmlHelpDir);
        }

        /// <summary>
        /// The getter tries three sources in order: the cached name, then the LastPage registry
        /// index mapped through PageNames, then "Editor". For example, an index that FromPageIndex
        /// maps to an empty name still yields "Editor".
        /// </summary>
        public static string LastActiveOptionsPage
        {
            get
            {
                if (string.IsNullOrEmpty(_lastActivePage))
                {
                    int pageIndex;
                    if (Utils.TryGetRegistryValue(Utils.VAOpsRegKey, "LastPage", out pageIndex))
                        _lastActivePage = PageNames.FromPageIndex(pageIndex);

                    if (string.IsNullOrEmpty(_lastActivePage))
                        _lastActivePage = "Editor";
                }
                return _lastActivePage;
            }
            set
            {
                if (_lastActivePage != value)
                {
                    // While Utils.IsASTActive is true, the setter changes neither the cached name
                    // nor the registry.
                    if (!Utils.IsASTActive)
                    {
                        _lastActivePage = value;

                        int pageIndex = PageNames.ToPageIndex(_lastActivePage);
                        // A name with no page index (a negative result) is still cached in memory
                        // but is not written to the registry.
                        if (pageIndex >= 0)
                            Utils.SetRegistryValue(Utils.VAOpsRegKey, "LastPage", pageIndex);
                    }
                }
            }
        }

        public List<string> DefaultConstants
        {
            get
            {
                // ConstantsType is null for pages that had no Constants class.
                return Props.GetValuesForType(ConstantsType);
            }
        }

        public bool IsLastActive
        {
            get
            {
                // Uses an ordinal, case-sensitive comparison, and reading LastActiveOptionsPage
                // may trigger its registry fallback.
                return string.Equals(PageName, LastActiveOptionsPage);
            }
        }

        /// <summary>
        /// Depends only on static state, so the result is the same whichever instance it is called
        /// on.
        /// </summary>
        public PageContext GetLastActive(bool assertFailure = true)
        {
            return GetByName(LastActiveOptionsPage, assertFailure);
        }

        #region PageContext.Instances

        /// <summary>
        /// Returns a live view of the dictionary, so a GetOrCreate that adds a page while the view
        /// is being enumerated makes that enumeration throw.
        /// </summary>
        public static IEnumerable<PageContext> Instances
        {
            get
            {
                return _cache.Value.Values;
            }
        }

        #endregion

        #region PageContext.Names

        public static IEnumerable<string> Names
        {
            get
            {
                return _cache.Value.Keys;
            }
        }

        #endregion

        #region PageContext.TryGetByName

        public static bool TryGetByName(string pageName, out PageContext data)
        {
            return _cache.Value.TryGetValue(pageName, out data);
        }

        #endregion

        #region PageContext.GetByName

        /// <summary>
        /// Returns null when the name is not registered.
        /// </summary>
        public static PageContext GetByName(string pageName, bool assertFailure = true)
        {
            PageContext data;
            if (TryGetByName(pageName, out data))
                return data;
            return null;
        }

        #endregion

        #region PageContext.TryGetPageInstance

        /// <summary>
        /// Returns false both when T maps to no registered page and when the page's content is null
        /// or not a T, as it is before Load.
        /// </summary>
        public static bool TryGetPageInstance<T>(out T page)
            where T : PageControl
        {
            PageContext pageData;
            if (TryGetForType(typeof(T), out pageData))
            {
                page = pageData.PageContent as T;
                return (page != null);
            }

            page = null; 
            return false;
        }

        #endregion

        #region PageContext.TryGetForType

        public static bool TryGetForType(Type type, out PageContext data)
        {
            // The name from PageNames must match the attribute's PageName key exactly for the
            // lookup to succeed.
            var pageName = PageNames.GetForType(type);
            if (!string.IsNullOrEmpty(pageName))
                return _cache.Value.TryGetValue(pageName, out data);

            data = null;
            return false;
        }

        #endregion

        #region PageContext.GetOrCreate

        /// <summary>
        /// An entry added here has neither a PageType nor a ConstantsType, so Load creates no
        /// content for it.
        /// </summary>
        public static PageContext GetOrCreate(string pageName)
        {
            PageContext data;
            if (!_cache.Value.TryGetValue(pageName, out data))
                _cache.Value[pageName] = data = new PageContext(pageName);

            return data;
        }

        #endregion

    }

    #endregion

    #region Relation

    /// <summary>
    /// Links elements through string keys set in markup: each key holds one parent element and a
    /// list of child elements.
    /// </summary>
    public class Relation
    {
        public static readonly System.Windows.DependencyProperty ParentProperty = 
            System.Windows.DependencyProperty.RegisterAttached("Parent", typeof(string), typeof(Relation), 
                new System.Windows.PropertyMetadata(null, OnParentChanged));

        public static readonly System.Windows.DependencyProperty ChildProperty =
            System.Windows.DependencyProperty.RegisterAttached("Child", typeof(string), typeof(Relation),
                new System.Windows.PropertyMetadata(null, OnChildChanged));

        /// <summary>
        /// Static and shared by every element, so entries stay until Clear is called.
        /// </summary>
        private static readonly Dictionary<string, Relation> _relations = new Dictionary<string, Relation>();

        public System.Windows.FrameworkElement Parent { get; set; } = null;
        public List<System.Windows.FrameworkElement> Children { get; } = new List<System.Windows.FrameworkElement>();

        public static bool TryGetRelation(string key, out Relation relation)
        {
            return _relations.TryGetValue(key, out relation);
        }

        public static void Clear()
        {
            _relations?.Clear();
        }

        public static void SetParent(System.Windows.UIElement element, string value)
        {
            element.SetValue(ParentProperty, value);
        }
        public static string GetParent(System.Windows.UIElement element)
        {
            return (string)element.GetValue(ParentProperty);
        }
        /// <summary>
        /// The last element to set a given Parent key becomes that key's parent. Null or whitespace
        /// values are ignored, so clearing the property does not remove an element from the
        /// registry.
        /// </summary>
        private static void OnParentChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var element = d as System.Windows.FrameworkElement;
            if (element != null)
            {
                var value = e.NewValue as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    lock (_relations)
                    {
                        if (!_relations.ContainsKey(value))
                            _relations[value] = new Relation();

                        _relations[value].Parent = element;
                    }
                }
            }
        }

        public static void SetChild(System.Windows.UIElement element, string value)
        {
            element.SetValue(ChildProperty, value);
        }
        public static string GetChild(System.Windows.UIElement element)
        {
            return (string)element.GetValue(ChildProperty);
        }
        /// <summary>
        /// Children are only appended, and an element is removed only when Clear empties the whole
        /// registry.
        /// </summary>
        private static void OnChildChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var element = d as System.Windows.FrameworkElement;
            if (element != null)
            {
                var value = e.NewValue as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // The lock covers the check-then-add, so a key's Relation is created only once
                    // when two updates race.
                    lock (_relations)
                    {
                        if (!_relations.ContainsKey(value))
                            _relations[value] = new Relation();

                        _relations[value].Children.Add(element);
                    }
                }
            }
        }
    }

    #endregion

}
