/*
 * Wraps one MarkerLink as an editor tag and carries out its two actions: opening the link and
 * running its plugin's context action. Both actions check that the link exists and is valid, read
 * its options, fetch a MarkerContext on the UI thread, and log any exception instead of rethrowing
 * it. Plugin flags decide the path. A plugin may take over execution or supply a file name;
 * otherwise the link's behavior option picks between shell execution and opening a URL. SendEvent
 * lets a caller attach the triggering event args to the link for the length of an action.
 */
using System;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Shell;

namespace DradaVia.SourceLinks
{
    internal sealed class LinkTag : ITag
    {
        private readonly MarkerLink link;

        internal LinkTag(MarkerLink markerLink, ITextViewLine space)
        {
            this.link = markerLink;
        }

        /// <summary>
        /// A link counts only when present and reporting IsValid; GetLink, both actions,
        /// GetPluginFlags and GetOptions test this first and return early or empty.
        /// </summary>
        internal bool HasLink()
        {
            return link != null && link.IsValid;
        }

        internal MarkerLink GetLink()
        {
            if (!HasLink())
            {
                return null;
            }
            return link;
        }

        internal void SendEvent(EventArgs evt)
        {
            link.TriggerArgs = evt;
        }

        public void ExecuteContext()
        {
            ThreadHelper.ThrowIfNotOnUIThread("ContextExecute");

            if (!HasLink())
            {
                return;
            }
            var options = link.Options;
            if (options == null)
            {
                return;
            }
            try
            {
                if (options.Plugin != null)
                {
                    var flags = options.GetPluginFlags();
                    // Context execution runs only for plugins reporting CntxExecutable; otherwise
                    // this call does nothing.
                    if (flags.HasFlag(PluginFlags.CntxExecutable))
                    {
                        MarkerContext context = null;

                        // A failure to obtain the context is logged on its own and ends the action
                        // without calling the plugin.
                        try
                        {
                            context = GetMarkerContext();
                            if (context == null)
                            {
                                return;
                            }
                        }
                        catch (Exception exception)
                        {
                            LinkUtilities.LogException(exception, false);
                            return;
                        }

                        options.ContextExecutePlugin(context);
                    }
                }
            }
            catch (Exception exception)
            {
                LinkUtilities.LogException(exception, false);
            }
        }

        public void OpenLink()
        {
            ThreadHelper.ThrowIfNotOnUIThread("OpenLink");
            if (!HasLink())
            {
                return;
            }

            var options = link.Options;
            if (options == null)
            {
                return;
            }
            MarkerContext marker = null;
            try
            {
                marker = GetMarkerContext();
                if (marker == null)
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                LinkUtilities.LogException(exception, false);
                return;
            }
           
            try
            {
                // Flags are tested in order: OlHeaderIsUrl hands the whole action to the plugin,
                // and OlHeaderIsFileName asks it for a file name to open. Either path returns
                // here, even when the name is blank.
                if (options.Plugin != null)
                {
                    var flags = options.GetPluginFlags();
                    if (flags.HasFlag(PluginFlags.OlHeaderIsUrl))
                    {
                        options.ExecutePlugin(marker);
                        return;
                    }
                    if (flags.HasFlag(PluginFlags.OlHeaderIsFileName))
                    {
                        var file = options.GetUrl(marker);
                        if (!string.IsNullOrWhiteSpace(file))
                        {
                            LinkUtilities.OpenLink(file, string.Empty, options.Behavior);
                        }
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                // A failing plugin path is logged, then control falls through to the default open
                // below, so the link is still attempted.
                LinkUtilities.LogException(exception, false);
            }
            try
            {
                // ShellExecute launches the marker's executable with its arguments; every other
                // behavior opens the marker URL with no arguments.
                if (options.Behavior == HwLinkOptions.LinkBehavior.ShellExecute)
                {
                    LinkUtilities.OpenLink(marker.Exe, marker.ExeArgs, options.Behavior);
                }
                else
                {
                    LinkUtilities.OpenLink(marker.Url, string.Empty, options.Behavior);
                }
            }
            catch (Exception exception)
            {
                LinkUtilities.LogException(exception, false);
            }
        }

        /// <summary>
        /// Returns None when there is no valid link, no options or no plugin, so callers can test
        /// flags without null checks.
        /// </summary>
        public PluginFlags GetPluginFlags()
        {
            if (!HasLink())
            {
                return PluginFlags.None;
            }
            var options = link.Options;
            if (options == null || options.Plugin == null)
            {
                return PluginFlags.None;
            }

            return options.GetPluginFlags();
        }

        public HwLinkOptions GetOptions()
        {
            if (!HasLink())
            {
                return null;
            }
            return link.Options;
        }

        public MarkerContext GetMarkerContext()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Context");
            return link.Context;
        }
    }
}
