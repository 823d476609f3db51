/*
 * Wraps a link marker as an editor tag and acts on it: it reports whether the marker is active,
 * hands back its options and plugin flags, and opens or runs the link. Opening first refreshes the
 * marker's context, then lets a plugin take over by executing itself or supplying a URL, and
 * otherwise opens either an executable with arguments or the context URL, depending on the
 * configured behavior. Exceptions raised while building the context, running the plugin or opening
 * are logged and swallowed.
 */
using System;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Windows.Controls;
using System.Windows;
using EnvDTE;
using VaSourceLinksPluginApi;

namespace DradaVia.SourceLinks
{
    internal sealed class LinkTag : ITag
    {
        private readonly LinkMarker linkMarker;

        internal LinkTag(LinkMarker marker, ITextViewLine lineWithTags)
        {
            this.linkMarker = marker;
        }

        internal bool HasLink
        {
            // A link counts only when the marker exists and is active; a missing or inactive
            // marker makes the members that check this return null or zero, or do nothing.
            get { return linkMarker != null && linkMarker.IsActive; }
        }

        internal LinkMarker GetLink()
        {
            if (!HasLink) return null;
            return linkMarker;
        }

        /// <summary>
        /// Needs a non-null marker, since HasLink is not checked before the event arguments are
        /// stored on it.
        /// </summary>
        internal void ProcessKey(EventArgs e)
        {
            linkMarker.HoverEventArgs = e;
        }

        public void RunPlugin()
        {
            if (!HasLink) return;

            HwLinkOptions options = linkMarker.GetOptions();
            if (options == null)
                return;

            try
            {
                if (options.Plugin != null)
                {
                    PluginFlags pf = options.GetPluginFlags();
                    // Only a plugin declaring OverrideContextExecute is run; the context is
                    // refreshed after this test, so other plugins cost no refresh.
                    if (pf.HasFlag(PluginFlags.OverrideContextExecute))
                    {
                        MarkerContext mc = null;
                        // A failed or null context refresh ends the call without running the
                        // plugin.
                        try
                        {
                            mc = GetMarkerContext();
                            if (mc == null) return;
                        }
                        catch (Exception ex)
                        {
                            // ignore exceptions
                            SourceLinkUtil.LogException(ex, false);
                            return;
                        }
                        options.ContextExecutePlugin(mc);
                    }
                }
            }
            catch (Exception ex)
            {
                // ignore exceptions
                SourceLinkUtil.LogException(ex, false);
            }
        }

        public void OpenLink()
        {
            if (!HasLink) return;

            HwLinkOptions options = linkMarker.GetOptions();
            if (options == null) return;

            MarkerContext mc = null;
            // The context is built before the plugin check because both plugin paths and the
            // default opening use it.
            try
            {
                mc = GetMarkerContext();
                if (mc == null) return;
            }
            catch (Exception ex)
            {
                // ignore exceptions
                SourceLinkUtil.LogException(ex, false);
                return;
            }

            try
            {
                
                if (options.Plugin != null)
                {
                    PluginFlags pf = options.GetPluginFlags();
                    // OverrideExecute wins when both override flags are set, so such a plugin is
                    // never asked for a URL.
                    if (pf.HasFlag(PluginFlags.OverrideExecute))
                    {
                        options.ExecutePlugin(mc);
                        return;
                    }
                    else if (pf.HasFlag(PluginFlags.OverrideUrl))
                    {
                        string url = options.GetPluginUrl(mc);
                        // A blank plugin URL opens nothing, yet still returns without the default
                        // opening.
                        if (!string.IsNullOrWhiteSpace(url))
                            SourceLinkUtil.OpenLink(url, string.Empty, options.Behavior);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // ignore exceptions
                SourceLinkUtil.LogException(ex, false);
            }

            // Reached when the plugin has neither override flag or its step threw.
            try
            {
                // ShellExecute runs Exe with ExeArgs; any other behavior opens Url with no
                // arguments.
                if (options.Behavior == HwLinkOptions.LinkBehavior.ShellExecute)
                {
                    SourceLinkUtil.OpenLink(mc.Exe, mc.ExeArgs, options.Behavior);
                }
                else
                {
                    SourceLinkUtil.OpenLink(mc.Url, string.Empty, options.Behavior);
                }
            }
            catch (Exception ex)
            {
                // ignore exceptions
                SourceLinkUtil.LogException(ex, false);
            }
        }

        public PluginFlags GetPluginFlags()
        {
            // Zero means no flags, returned when there is no active link or no plugin.
            if (!HasLink) return 0;
            HwLinkOptions options = linkMarker.GetOptions();
            if (options == null || options.Plugin == null)
                return 0;
            return options.GetPluginFlags();
        }

        public HwLinkOptions GetLinkOptions()
        {
            if (!HasLink) return null;
            HwLinkOptions options = linkMarker.GetOptions();
            return options;
        }

        public MarkerContext GetMarkerContext()
        {
            // The context is refreshed on every call, and the marker must be non-null.
            return linkMarker.RefreshContext();
        }
    }
}
