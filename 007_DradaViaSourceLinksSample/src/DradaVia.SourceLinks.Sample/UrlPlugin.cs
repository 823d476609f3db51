/*
 * Provides a URL link plugin. The factory builds one UrlPlugin per link id. Each plugin loads its
 * host prefix list from that link's settings store, and falls back to "www;docs;" when the key is
 * missing or loading throws. GetRegex turns the prefixes into a URL-matching pattern, GetUrl and
 * GetTooltip turn a matched marker into an address, and Configure edits and stores the prefixes.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DradaVia.SourceLinks;

namespace UrlPlugin {
    [System.Runtime.InteropServices.Guid("EC775E29-CBDF-40AC-80F6-261538235D6F")]
    internal class UrlPluginFactory : IPluginFactory {
        #region IPluginFactory Members
        public string Name { get { return "URL (DradaVia)"; } }

        public IPlugin CreatePlugin(Guid linkId) {
            return new UrlPlugin(linkId);
        }
        #endregion

        #region IDisposable Members
        public void Dispose() { }
        #endregion
    }

    [System.Runtime.InteropServices.Guid("7E5EED01-A321-4793-97CD-2FFFFB2688C9")]
    internal class UrlPlugin : IPlugin {
        private readonly Guid _linkId;
        private string _prefixes;
        private const string kPrefixesKey = "prefixes";

        public UrlPlugin(Guid linkId) {
            _linkId = linkId;

            try {
                using (var settingsStore = PluginUtils.GetSettingsStore<UrlPlugin>(_linkId)) {
                    if (!settingsStore.TryGetValue(UrlPlugin.kPrefixesKey, out _prefixes))
                        _prefixes = "www;docs;";
                }
            } catch {
                _prefixes = "www;docs;";
            }
        }

        #region IPlugin Members
        public PluginFlags Flags { get { return (PluginFlags)70; } }

        public string GetRegex() {
            var builder = new StringBuilder();

            // The prefixes are split on semicolons or whitespace, and empty pieces such as the one
            // after a trailing ';' are skipped. Each prefix becomes an escaped alternative, so
            // "www;docs;" yields "|www[.]|docs[.]".
            foreach (string s in Regex.Split(_prefixes, @"[;\s]")) {
                string t = s.Trim();
                if (!string.IsNullOrEmpty(t)) {
                    builder.Append("|");
                    builder.Append(Regex.Escape(t));
                    builder.Append(@"[.]");
                }
            }


            // look for http:// https:// ftp:// ftps://
            return string.Format(@"\b(?<Value>((ht|f)tps?://{0})[\S]+)(?<!\.|""|\)|,|[>])", builder);
        }

        public string GetTooltip(MarkerContext ctx) {
            if (ctx == null)
                return string.Empty;

            string url = GetUrl(ctx);
            if (!string.IsNullOrEmpty(url))
                return PluginUtils.WrapMarkupInXAML(PluginUtils.ShowAction ? string.Join("<br/>", url, PluginUtils.OpenLinkMouseAction + " to navigate to link") : url);

            return string.Empty;
        }

        public void Configure() {
            var dlg = new UrlConfigDlg();
            dlg.Prefixes = _prefixes;

            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ShowDialog();
            // Only OK replaces _prefixes and persists them. Cancelling leaves both the field and
            // the store unchanged.
            if (dlg.DialogResult == DialogResult.OK) {
                _prefixes = dlg.Prefixes;

                using (var settingsStore = PluginUtils.GetSettingsStore<UrlPlugin>(_linkId)) {
                    settingsStore[kPrefixesKey] = _prefixes;
                }
            }
        }

        public string GetUrl(MarkerContext ctx) {
            if (ctx == null)
                return string.Empty;

            string url = ctx.MarkerText;
            if (!Regex.IsMatch(url, @"^(?:ht|f)tps?://"))
                url = "http://" + url;

            return url;
        }

        public void Execute(MarkerContext ctx) { }

        public void ContextExecute(MarkerContext ctx) { }

        public void Dispose() { }
        #endregion
    }
}
