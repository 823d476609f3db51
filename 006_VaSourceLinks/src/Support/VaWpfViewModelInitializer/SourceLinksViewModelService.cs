/*
 * Exported as one shared MEF part, it binds a SourceLinksViewModel to the live HwOptions.
 * Initialize drops any earlier model, makes sure the package is loaded and takes
 * SourceLinkManager.Options. Attach then fills the plugin and link lists, which happens once links
 * are enabled. Edits then flow from the view into the options: model properties are copied into
 * HwOptions and HwLinkOptions, list changes add, remove or move links, and ApplyPlugin reshapes
 * one link's fields to fit its plugin's flags. Save applies and persists dirty options and cancel
 * restores the saved ones. Both end in Detach, so the next use needs Initialize again.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Forms;
using VAOpsWinNet;
using VAOpsWinNet.SourceLinks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace DradaVia.SourceLinks
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ISourceLinksViewModelService))]
    public class WpfViewModelInitializer : ISourceLinksViewModelService
    {
        /// <summary>
        /// Null while no model is bound; handlers test it, and Detach resets it.
        /// </summary>
        HwOptions m_options;
        SourceLinksViewModel m_model;
        /// <summary>
        /// Guards against Attach running twice when Enabled flips on after Initialize.
        /// </summary>
        bool m_attached;
        bool m_packageLoaded;
        /// <summary>
        /// Order matters: PluginList holds these display names in the same order, so a link model's
        /// Plugin value is an index into this array. ApplyPlugin treats index 0 as the
        /// default-behaviour case.
        /// </summary>
        PluginName2[] m_plugins;

        /// <summary>
        /// fromModelCleanup is true when the call comes from the model's own Cleanup event, so
        /// DoCleanup is not called on it again. Link models are cleaned up before the lists are
        /// cleared, while each one is still reachable.
        /// </summary>
        void Detach(bool fromModelCleanup = false)
        {
            if (null != m_model)
            {
                foreach (var link in m_model.ConfigList)
                    link.DoCleanup();
                m_model.PluginList.Clear();
                m_model.ConfigList.Clear();

                m_model.SaveRequest -= OnApply;
                m_model.CancelRequest -= OnCancel;
                m_model.PropertyChanged -= OnModelPropertyChanged;
                m_model.DirectoriesClicked -= OnDirectoriesClicked;
                m_model.Cleanup -= OnModelCleanup;

                if (!fromModelCleanup)
                    m_model.DoCleanup();
            }

            // These fields are reset even when no model was bound, so a later Initialize or Attach
            // starts from an empty state.
            m_options = null;
            m_model = null;
            m_attached = false;
        }

        /// <summary>
        /// Only dirty options are installed as the global options, applied and saved; clean ones
        /// are left as they are. Detach sits in finally so the view is released even if applying
        /// throws.
        /// </summary>
        void OnApply(object sender, EventArgs args)
        {
            try
            {
                if (m_options.IsDirty)
                {
                    SourceLinkQuickInfo.ClearAll();
                    SourceLinkManager.Options = m_options;
                    SourceLinkManager.ApplyOptions(this, m_options);
                    SourceLinkManager.Options.SaveToRegistryAndXML(false);
                }
            }
            finally { Detach(false); }
        }
        /// <summary>
        /// Initialize took m_options from SourceLinkManager.Options, so unsaved edits show up as a
        /// dirty global. They are discarded by reloading the saved options and applying those.
        /// </summary>
        void OnCancel(object sender, EventArgs args)
        {
            try
            {
                if (SourceLinkManager.Options != null && SourceLinkManager.Options.IsDirty)
                {
                    SourceLinkManager.Options = HwOptions.SavedInRegistryAndXML;
                    SourceLinkManager.ApplyOptions(this, SourceLinkManager.Options);
                }
            }
            finally { Detach(false); }
        }
        /// <summary>
        /// With attach, the model keeps a reference to the HwLinkOptions and its handlers copy
        /// later edits back into it. Scope goes from enum to int here; LinkFromLinkModel casts it
        /// back.
        /// </summary>
        SourceLinkModel LinkModelFromLink(HwLinkOptions link, bool attach = true)
        {
            var lm = new SourceLinkModel(link.Id);
            if (attach)
            {
                lm.HwLink = link;
                lm.PropertyChanged += OnLinkPropertyChanged;
                lm.ConfigureClicked += Lm_ConfigureClicked;
                lm.Cleanup += OnLinkCleanup;
            }
            SourceLinkExtensions.ApplyLinkOptionsFlagged(lm, link);
            lm.Scope = (int)link.Scope;
            return lm;
        }

        /// <summary>
        /// The dialog opens on the paths picked earlier in this session if there are any, otherwise
        /// on the current plugin paths. HwndWin32 makes the view's window its owner. New paths are
        /// kept only on OK, and only in m_options until save.
        /// </summary>
        void OnDirectoriesClicked(object sender, EventArgs e)
        {
            using (var pd = new PluginPathsDialog())
            {
                pd.Paths = m_options.NewPluginPaths ?? SourceLinkUtil.PluginPaths();
                var winfrm_handle = new HwndWin32() { Handle = m_model.DialogHandle };
                if (pd.ShowDialog(winfrm_handle) == DialogResult.OK)
                {
                    m_options.NewPluginPaths = pd.Paths;
                }
            }
        }

        /// <summary>
        /// After a successful configure, ApplyPlugin runs again because the plugin's flags, regex
        /// or URL may have changed.
        /// </summary>
        void Lm_ConfigureClicked(object sender, EventArgs e)
        {
            var lm = sender as SourceLinkModel;
            if (null != lm)
            {
                var link = lm.HwLink as HwLinkOptions;
                if (null != link)
                {
                    if (link.ConfigurePlugin())
                        ApplyPlugin(lm);
                }
            }
        }

        /// <summary>
        /// Breaks the link between a disposed link model and its HwLinkOptions so later edits are
        /// no longer mirrored.
        /// </summary>
        void OnLinkCleanup(object sender, EventArgs args)
        {
            var lm = sender as SourceLinkModel;
            if (null != lm)
            {
                lm.HwLink = null;
                lm.PropertyChanged -= OnLinkPropertyChanged;
                lm.ConfigureClicked -= Lm_ConfigureClicked;
            }
        }

        /// <summary>
        /// An attached model returns its own HwLinkOptions. Otherwise a new one is built with the
        /// model's id, its values and its scope.
        /// </summary>
        HwLinkOptions LinkFromLinkModel(SourceLinkModel lm)
        {
            var link = lm.HwLink as HwLinkOptions;
            if (null != link)
                return link;
            link = new HwLinkOptions(lm.Id, 0);
            SourceLinkExtensions.ApplyLinkOptions(lm, link);
            link.Scope = (HwLinkOptions.LinkScope)lm.Scope;
            return link;
        }

        /// <summary>
        /// Order: handlers first, then the plugin list, then the links. CollectionChanged is hooked
        /// last so filling ConfigList here does not add the existing links to m_options a second
        /// time. UsedGuids gets both plugin guids and link ids.
        /// </summary>
        void Attach()
        {
            m_attached = true;

            m_model.SaveRequest += OnApply;
            m_model.CancelRequest += OnCancel;
            m_model.DirectoriesClicked += OnDirectoriesClicked;

            m_model.PluginList.Clear();
            m_plugins = PluginName2.GetAll(true);
            foreach (var plugin in m_plugins)
            {
                m_model.PluginList.Add(plugin.DisplayName);
                if (plugin.Guid != null)
                    m_model.UsedGuids.Add(plugin.Guid.Value);
            }

            m_model.Enabled = SourceLinkManager.IsEnabled();
            m_model.OpenWith = (int)m_options.MouseAction;
            m_model.ShowAction = m_options.ShowAction;

            m_model.ConfigList.Clear();
            // ApplyPlugin runs before each model is added, so the fields already match the link's
            // plugin when the view shows them.
            foreach (var l in m_options.ValidLinksCopy)
            {
                var lm = LinkModelFromLink(l);
                ApplyPlugin(lm);
                m_model.ConfigList.Add(lm);
                m_model.UsedGuids.Add(l.Id);
            }

            m_model.ConfigList.CollectionChanged += OnConfigListChanged;
        }

        /// <summary>
        /// Mirrors ConfigList edits into m_options: Add builds or reuses the HwLinkOptions, Remove
        /// drops links by id, and Replace does both. Move forwards the indexes unchanged, which
        /// relies on both lists sharing one order. Reset and any other action are ignored.
        /// </summary>
        void OnConfigListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (SourceLinkModel lm in e.NewItems)
                        m_options.AddLinks(LinkFromLinkModel(lm));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (SourceLinkModel lm in e.OldItems)
                    {
                        // A link missing from the options is skipped, so removing it is a no-op.
                        var link = m_options.FindLinkById(lm.Id, false);
                        if (null != link)
                            m_options.RemoveLink(link);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (SourceLinkModel lm in e.OldItems)
                    {
                        var link = m_options.FindLinkById(lm.Id, false);
                        if (null != link)
                            m_options.RemoveLink(link);
                    }
                    foreach (SourceLinkModel lm in e.NewItems)
                        m_options.AddLinks(LinkFromLinkModel(lm));
                    break;
                case NotifyCollectionChangedAction.Move:
                    m_options.MoveLink(e.OldStartingIndex, e.NewStartingIndex);
                    break;
            }
        }

        /// <summary>
        /// Models without an attached HwLinkOptions are ignored. The first switch copies the
        /// changed property into the link; the second updates fields in the view that depend on it.
        /// </summary>
        void OnLinkPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var lm = sender as SourceLinkModel;
            if (null == lm)
                return;
            var link = lm.HwLink as HwLinkOptions;
            if (null == link)
                return;

            PluginFlags flags;
            switch (args.PropertyName)
            {
                case "Enabled":
                    link.Enabled = lm.Enabled;
                    flags = link.GetPluginFlags();
                    // The same rule as ApplyPlugin's visible flag: the link is enabled, its plugin
                    // is configurable and the settings file is writable.
                    lm.PluginIsConfigurable = link.Enabled &&
                                              flags.HasFlag(PluginFlags.Configurable) &&
                                              !link.IsPluginSettingsFileReadOnly;
                    break;
                case "Scope":
                    link.Scope = (HwLinkOptions.LinkScope)lm.Scope;
                    break;
                case "Name":
                    link.Name = lm.Name;
                    break;
                case "PluginId":
                case "PluginName":
                    // The plugin is resolved from name and id, from name alone, or from id alone.
                    // For example, an empty name with a valid guid string goes to FromGuid.
                    // FindIndex returns -1 for a plugin not in m_plugins, and Math.Max turns that
                    // into index 0.
                    bool hasPluginName = !string.IsNullOrEmpty(lm.PluginName),
                         hasPluginId;
                    Guid tmpid;
                    hasPluginId = Guid.TryParse(lm.PluginId, out tmpid);
                    if (hasPluginName || hasPluginId)
                    {
                        PluginName2 plugin = null;
                        if (hasPluginName && hasPluginId)
                        {
                            plugin = PluginName2.FromName(lm.PluginName, tmpid);
                        }
                        else if (hasPluginName)
                        {
                            plugin = PluginName2.FromName(lm.PluginName, null);
                        }
                        else
                        {
                            plugin = PluginName2.FromGuid(tmpid);
                        }
                        if (null != plugin)
                        {
                            link.PluginName = plugin;
                            var idx = Array.FindIndex(m_plugins, pn => pn.Equals(plugin));
                            idx = Math.Max(0, idx);
                            lm.Plugin = idx;
                        }
                    }
                    break;
                case "Pattern":
                    // While a plugin overrides the pattern the field is disabled and holds
                    // placeholder text, which must not reach link.Keywords.
                    if (lm.PatternIsEnabled)
                        link.Keywords = lm.Pattern;
                    break;
                case "Suffixes":
                    link.KeywordSfx = lm.Suffixes;
                    break;
                case "ValueType":
                    link.ValueType = (HwLinkOptions.DataValueType)lm.ValueType;
                    break;
                case "Behavior":
                    link.Behavior = (HwLinkOptions.LinkBehavior)lm.Behavior;
                    break;
                case "UrlExe":
                    link.UrlExe = lm.UrlExe;
                    break;
                case "ExeArgs":
                    link.Args = lm.ExeArgs;
                    break;
            }

            switch (args.PropertyName)
            {
                case "Behavior":
                    // Arguments are editable only when the URL/exe field is editable and the
                    // behaviour is ShellExecute.
                    lm.ExeArgsIsEnabled = lm.UrlExeIsEnabled && lm.Behavior == (int)HwLinkOptions.LinkBehavior.ShellExecute;
                    break;
                case "Pattern":
                    // Text the user has just typed makes the keywords and plugin regex remembered
                    // by ApplyPlugin obsolete.
                    if (lm.PatternIsEnabled)
                    {
                        _userKeywords = null;
                        _pluginRegex = null;
                    }
                    ToggleKeywordsLabel(lm);
                    break;
                case "Plugin":
                    ApplyPlugin(lm);
                    break;
                case "Selected":
                    if (lm.Selected)
                        ApplyPlugin(lm);
                    break;
            }
        }

        /// <summary>
        /// Switches the label between "_Keywords" and "_Regex" and hides the value type and suffix
        /// fields in regex mode. With label "_Keywords" and inverse false, the test is true !=
        /// false, so the label becomes "_Regex" and both fields are hidden. With inverse true, any
        /// label other than "_Keywords" is reset to it.
        /// </summary>
        void KeywordToRegex(SourceLinkModel lm, bool inverse = false)
        {
            if (lm.PatternLabel.Equals("_Keywords") != inverse)
            {
                if (!inverse)
                    lm.PatternLabel = "_Regex";
                else
                    lm.PatternLabel = "_Keywords";
                lm.ValueTypeIsVisible = inverse;
                lm.SuffixesIsVisible = inverse;
            }
        }

        /// <summary>
        /// A non-null extracted pattern means regex mode, and it is checked for validity. Plain
        /// keywords always count as valid.
        /// </summary>
        void ToggleKeywordsLabel(SourceLinkModel lm)
        {
            var r = SourceLinkManager.ExtractRegexPattern(lm.Pattern);
            if (null != r)
            {
                KeywordToRegex(lm);
                lm.PatternIsValid = SourceLinkManager.IsValidRegexPattern(r, null);
            }
            else
            {
                KeywordToRegex(lm, true);
                lm.PatternIsValid = true;
            }
        }

        /// <summary>
        /// User values that plugin placeholders have replaced, kept so they can be restored later.
        /// They belong only to _savedLink and are cleared when ApplyPlugin is called for a
        /// different link model.
        /// </summary>
        SourceLinkModel _savedLink = null;
        string _userKeywords = null;
        Tuple<string, string> _userUrlExeArgs = null;
        string _pluginRegex = null;

        /// <summary>
        /// Placeholders shown in fields that a plugin controls.
        /// </summary>
        static string PluginDefinedStr { get { return "Overridden by plugin"; } }

        static string NotConfigured { get { return " (not configured)"; } }

        /// <summary>
        /// True only for an editable pattern that isn't a placeholder, meaning text the user typed,
        /// which is worth keeping before a plugin replaces it.
        /// </summary>
        static bool PatternIsValid(SourceLinkModel lm)
        {
            return lm.PatternIsEnabled &&
                   !lm.Pattern.Equals(PluginDefinedStr) &&
                   !lm.Pattern.Equals(PluginDefinedStr + NotConfigured);
        }

        /// <summary>
        /// Sets the link's plugin from m_plugins[lm.Plugin], then shapes the Behavior, UrlExe,
        /// ExeArgs and Pattern fields. Index 0 gets defaults. A positive index follows the plugin's
        /// flags: OverrideRegex swaps in a pattern placeholder, OverrideExecute locks behaviour,
        /// URL and arguments, and OverrideUrl forces a browser behaviour and shows the plugin's
        /// URL. Values that placeholders displace are saved so a later switch back restores them.
        /// Configurability is set in finally.
        /// </summary>
        void ApplyPlugin(SourceLinkModel lm, int behavior = -1)
        {
            if (!ReferenceEquals(_savedLink, lm))
            {
                _userKeywords = null;
                _userUrlExeArgs = null;
                _pluginRegex = null;
                _savedLink = lm;
            }
            var link = m_options.FindLinkById(lm.Id, false);
            link.PluginName = m_plugins[lm.Plugin];

            lm.BehaviorIsEnabled = true;
            lm.SetBehavior(true, true);

            // A negative argument means use lm.Behavior, and a negative result is clamped to 0.
            // With behavior -1 and lm.Behavior 2 the index is 2; with both -1 it is 0.
            int behavior_index = Math.Max(0, behavior >= 0 ? behavior : lm.Behavior);
            bool keywordsResolved = false;
            // Runs at most once per call. Once the OverrideRegex branch sets keywordsResolved,
            // later calls leave its placeholder in place; otherwise the pattern is made editable
            // and any saved keywords are put back.
            Action resolve_keywords = () =>
            {
                if (keywordsResolved) return;
                lm.PatternIsEnabled = true;
                if (null != _userKeywords)
                {
                    lm.Pattern = _userKeywords;
                    ToggleKeywordsLabel(lm);
                    _userKeywords = null;
                }
                keywordsResolved = true;
            };

            // Default behaviour makes every field editable, but arguments only under ShellExecute.
            // Without saved values the current URL is kept and the arguments are cleared unless
            // the behaviour is ShellExecute; saved values are restored and then dropped. Keywords
            // are resolved in finally, even if this throws.
            Action iDefBehavior = () =>
            {
                try
                {
                    lm.Behavior = behavior_index;
                    lm.BehaviorIsEnabled = true;
                    lm.UrlExeIsEnabled = true;
                    lm.ExeArgsIsEnabled = behavior_index == (int)HwLinkOptions.LinkBehavior.ShellExecute;
                    if (_userUrlExeArgs == null &&
                        (!string.IsNullOrWhiteSpace(lm.UrlExe) ||
                         !string.IsNullOrWhiteSpace(lm.ExeArgs)))
                    {
                        lm.UrlExe = lm.UrlExeIsEnabled ? lm.UrlExe : string.Empty;
                        lm.ExeArgs = lm.ExeArgsIsEnabled ? lm.ExeArgs : string.Empty;
                    }
                    else if (_userUrlExeArgs != null)
                    {
                        lm.UrlExe = lm.UrlExeIsEnabled ? _userUrlExeArgs.Item1 : string.Empty;
                        lm.ExeArgs = lm.ExeArgsIsEnabled ? _userUrlExeArgs.Item2 : string.Empty;
                    }
                    _userUrlExeArgs = null;
                }
                finally
                {
                    resolve_keywords();
                }
            };

            // Stays false for index 0 or after a failure, which hides the configure option.
            bool visible = false;
            try
            {
                if (lm.Plugin == 0)
                {
                    iDefBehavior();
                }
                else if (lm.Plugin > 0)
                {
                    try
                    {
                        var flags = link.GetPluginFlags();
                        visible = link.Enabled &&
                                  flags.HasFlag(PluginFlags.Configurable) &&
                                  !link.IsPluginSettingsFileReadOnly;
                        try
                        {
                            // An empty or valid plugin regex replaces the pattern with a
                            // placeholder, and an invalid one leaves the pattern as it is. The
                            // user's own pattern is saved only once, and only if it is real text.
                            // keywordsResolved is set in finally so the resolve_keywords call
                            // below does not undo the placeholder.
                            if (flags.HasFlag(PluginFlags.OverrideRegex))
                            {
                                var fixedr = link.GetPluginRegex();
                                if (string.IsNullOrEmpty(fixedr) || SourceLinkManager.IsValidRegexPattern(fixedr, link))
                                {
                                    _pluginRegex = string.IsNullOrEmpty(fixedr) ? null : fixedr;
                                    if (_userKeywords == null && PatternIsValid(lm))
                                        _userKeywords = lm.Pattern;
                                    try
                                    {
                                        lm.PatternIsEnabled = false;
                                        if (string.IsNullOrEmpty(fixedr))
                                            lm.Pattern = PluginDefinedStr + NotConfigured;
                                        else
                                            lm.Pattern = PluginDefinedStr;
                                        KeywordToRegex(lm);
                                    }
                                    finally
                                    {
                                        keywordsResolved = true;
                                    }
                                }
                            }
                            // show the keywords whether or not they can be edited, to give some feedback as to what
                            // the plugin defaults are.
                            resolve_keywords();

                            // The defaults apply when there is no plugin instance, the plugin is
                            // the none factory, or the plugin overrides neither URL nor execution.
                            if (null == link.Plugin ||
                                PluginName2.NoneFactory.Equals(link.PluginName) ||
                                (!flags.HasFlag(PluginFlags.OverrideUrl) &&
                                 !flags.HasFlag(PluginFlags.OverrideExecute)))
                            {
                                iDefBehavior();
                            }
                            else if (flags.HasFlag(PluginFlags.OverrideExecute))
                            {
                                lm.BehaviorIsEnabled = false;
                                lm.SetBehavior(false, false);
                                if (null == _userUrlExeArgs)
                                    _userUrlExeArgs = Tuple.Create(lm.UrlExe, lm.ExeArgs);
                                lm.ExeArgsIsEnabled = false;
                                lm.ExeArgs = PluginDefinedStr;
                                lm.UrlExeIsEnabled = false;
                                lm.UrlExe = PluginDefinedStr;
                            }
                            else if (flags.HasFlag(PluginFlags.OverrideUrl))
                            {
                                lm.BehaviorIsEnabled = true;
                                lm.SetBehavior(true, false);
                                // Only behaviours strictly between None and ShellExecute are kept;
                                // any index at or below None or at or above ShellExecute becomes
                                // OpenInExtBrowser.
                                if (behavior_index >= (int)HwLinkOptions.LinkBehavior.ShellExecute ||
                                    behavior_index <= (int)HwLinkOptions.LinkBehavior.None)
                                {
                                    behavior_index = (int)HwLinkOptions.LinkBehavior.OpenInExtBrowser;
                                }
                                lm.Behavior = behavior_index;
                                lm.BehaviorIsEnabled = true;
                                if (null == _userUrlExeArgs)
                                    _userUrlExeArgs = Tuple.Create(lm.UrlExe, lm.ExeArgs);
                                lm.ExeArgsIsEnabled = false;
                                lm.ExeArgs = string.Empty;
                                lm.UrlExeIsEnabled = false;
                                try
                                {
                                    // The URL is requested with a null context; if the plugin
                                    // throws, the placeholder is shown instead.
                                    lm.UrlExe = link.Plugin.GetUrl((MarkerContext)null);
                                }
                                catch
                                {
                                    lm.UrlExe = PluginDefinedStr;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SourceLinkUtil.LogException(e, false);
                            iDefBehavior(); // don't need plugin context to get defaults
                        }
                    }
                    catch (Exception e) { SourceLinkUtil.LogException(e, false); }
                }
            }
            finally
            {
                // Runs on every path, so configurability is updated even when handling the plugin
                // failed.
                lm.PluginIsConfigurable = visible;
            }
        }

        #region ISourceLinksViewModelService Members
        /// <summary>
        /// Success is cached. A failure is not, so the next call tries again. The package is looked
        /// up by AssemblyIdentity.ProjectIdGuid and loaded if it isn't loaded yet. The guid is
        /// reassigned before LoadPackage because it is passed by ref. Without the shell service the
        /// result is false.
        /// </summary>
        public bool EnsurePackageLoaded()
        {
            if (m_packageLoaded)
                return true;
            var shell = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShell)) as IVsShell;
            if (null != shell)
            {
                IVsPackage package = null;
                Guid myPackageGuid = AssemblyIdentity.ProjectIdGuid;
                if (shell.IsPackageLoaded(ref myPackageGuid, out package) == VSConstants.S_OK && null != package)
                {
                    m_packageLoaded = true;
                    return true;
                }
                myPackageGuid = AssemblyIdentity.ProjectIdGuid;
                if (shell.LoadPackage(ref myPackageGuid, out package) == VSConstants.S_OK)
                {
                    m_packageLoaded = true;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Any earlier model is released first. If the package can't be loaded, false is returned
        /// and no model is bound. Without AST the saved options are reapplied, which drops unsaved
        /// edits, before Options is taken. Attach waits until options are enabled, either now or
        /// later through the Enabled property.
        /// </summary>
        public bool Initialize(SourceLinksViewModel model)
        {
            Detach(/*fromModelCleanup*/ false);
            if (EnsurePackageLoaded())
            {
                if (!SourceLinkManager.IsAstEnabled())
                    SourceLinkManager.ApplyOptions(this, HwOptions.SavedInRegistryAndXML);

                m_model = model;
                m_options = SourceLinkManager.Options;

                m_model.PropertyChanged += OnModelPropertyChanged;
                m_model.Cleanup += OnModelCleanup;
                if (m_options.Enabled)
                    Attach();
                return true;
            }
            return false;
        }

        void OnModelCleanup(object sender, EventArgs e)
        {
            Detach(fromModelCleanup: true);
        }

        /// <summary>
        /// Ignored after Detach, when m_options is null. Turning Enabled on attaches once, and
        /// turning it off does not detach.
        /// </summary>
        void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (null != m_options)
                switch (e.PropertyName)
                {
                    case "Enabled":
                        m_options.Enabled = m_model.Enabled;
                        if (m_options.Enabled && !m_attached)
                            Attach();
                        break;

                    case "OpenWith":
                        m_options.MouseAction = (HwMouseAction)m_model.OpenWith;
                        break;

                    case "ShowAction":
                        m_options.ShowAction = m_model.ShowAction;
                        break;
                }
        }

        /// <summary>
        /// The clone gets an attached model but is not added to the options here. Adding the model
        /// to ConfigList does that, since OnConfigListChanged reuses its HwLinkOptions. Returns
        /// null for a model without one.
        /// </summary>
        public SourceLinkModel CloneLink(SourceLinkModel link)
        {
            var hwlink = link.HwLink as HwLinkOptions;
            if (null != hwlink)
            {
                var clone = hwlink.Clone();
                return LinkModelFromLink(clone,/* attach:*/true);
            }
            return null;
        }

        /// <summary>
        /// A fresh id with the name "new item" and a shared or private scope. Like a clone, it
        /// enters the options only once it is added to ConfigList.
        /// </summary>
        public SourceLinkModel CreateLink(bool shared)
        {
            var link = new HwLinkOptions(HwLinkOptions.NewId(), int.MaxValue)
            {
                Name = "new item",
                Scope = shared ? HwLinkOptions.LinkScope.SolutionShared : HwLinkOptions.LinkScope.PrivateUser
            };
            return LinkModelFromLink(link);
        }

        public bool HasSolution()
        {
            return !string.IsNullOrWhiteSpace(
                        SolutionIdentity.Current.SolutionFile);
        }
        #endregion

        /// <summary>
        /// Minimal IWin32Window around a raw handle, so a WinForms dialog can take the view's
        /// window as its owner.
        /// </summary>
        struct HwndWin32 : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }
    }
}
