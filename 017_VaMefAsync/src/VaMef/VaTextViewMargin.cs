/*
 * Adds a collapsed, zero-size top margin to supported editor views and uses it to create a
 * VaCodeWindowMargin on the view's first focus, refocusing it on later focus events. The provider
 * decides per view whether a margin exists and which alignment value it carries, asking the
 * managed service for the file's setting and forcing 0 in diff views. When the view closes, the
 * margin unhooks its events, hands the host to the manager's Cleanup and drops its references.
 */
namespace DradaVia.VisualAssist
{
    using System.ComponentModel.Composition;
    using System.Linq;
    using DradaVia.VisualAssist.NavBar;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Utilities;

    // ReSharper disable once ClassCannotBeInstantiated
    internal sealed class VaTextViewMargin : IWpfTextViewMargin
    {
        private int m_align = 0;

        private System.Windows.Controls.Border m_border;

        private IWpfTextViewHost m_host;

        private VaCodeWindowMargin m_outliningMgr;

        /// <summary>
        /// The border stays collapsed, so the margin takes no space and acts as a hook on the
        /// view's focus and close events.
        /// </summary>
        internal VaTextViewMargin(IWpfTextViewHost wpfTextViewHost, int aAlign)
        {
            this.m_align = aAlign;
            this.m_border = new System.Windows.Controls.Border();
            this.m_border.Visibility = System.Windows.Visibility.Collapsed;
            this.m_host = wpfTextViewHost;
            this.m_host.TextView.GotAggregateFocus += this.GotFocus;
            this.m_host.TextView.Closed += this.OnClosed;
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            this.cleanUp();
        }

        /// <summary>
        /// The manager is created on the first focus with the stored alignment; later focus events
        /// call Focus on it.
        /// </summary>
        private void GotFocus(object sender, System.EventArgs e)
        {
            if (this.m_outliningMgr == null)
            {
                this.m_outliningMgr = VaCodeWindowMargin.Create(this.m_host, this.m_align);
            }
            else
            {
                this.m_outliningMgr.Focus();
            }
        }

        public System.Windows.FrameworkElement VisualElement => this.m_border;

        public bool Enabled => true;

        /// <summary>
        /// Answers only to the name it is exported under, returning null for any other margin name.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            if (marginName == "vax_margin_textview")
                return this;
            else
                return null;
        }

        public double MarginSize => 0.0;

        public void Dispose()
        {
        }

        /// <summary>
        /// Clears m_host before anything else so a second call finds no host, and unhooks both view
        /// events before handing the old host to the manager's Cleanup.
        /// </summary>
        private void cleanUp()
        {
            IWpfTextViewHost host;
            host = this.m_host;
            this.m_host = null;
            if (host != null)
            {
                host.TextView.Closed -= this.OnClosed;
                host.TextView.GotAggregateFocus -= this.GotFocus;
            }
            if (this.m_outliningMgr != null)
            {
                this.m_outliningMgr.Cleanup(host);
                this.m_outliningMgr = null;
            }
            this.m_border = null;
        }
    }

    /// <summary>
    /// Exported for primary document and embedded peek views of "text" content and types derived
    /// from it, placed in the top margin container.
    /// </summary>
    [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("vax_margin_textview")]
    [Order]
    [MarginContainer(PredefinedMarginNames.Top)]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    // ReSharper disable once ClassCannotBeInstantiated
    internal sealed class VaTextViewMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// Returns no margin when the host, container, view or document buffer is missing, when the
        /// content type is unsupported, or when the buffer has no ITextDocument.
        /// </summary>
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            if (wpfTextViewHost is null || marginContainer is null || wpfTextViewHost.TextView is null)
                return null;
            var dataModel = wpfTextViewHost.TextView.TextDataModel;
            var b = dataModel.DocumentBuffer;
            if (b is null)
                return null;
            if (VaUtils.IsSupportedContentType(b.ContentType))
            {
                var contentTypeName = b.ContentType.TypeName;
                contentTypeName = contentTypeName.ToLower();
                // The type name is lowercased first, so "HTMLX" also matches; for these web and
                // XAML types no margin is made when Settings.IdeVersion is 16 or more unless
                // WebEditorPerMonitorAwareness is on.
                if (contentTypeName == "html" || contentTypeName == "htmlx" || contentTypeName == "razor.c#" || contentTypeName == "razor.vb" || contentTypeName == "xaml")
                {
                    var service = Interop.VaManagedService.Get();
                    if (service.Settings.IdeVersion >= 16 && !service.GetBoolSetting("WebEditorPerMonitorAwareness"))
                    {
                        return null;
                    }
                }
                if (b.Properties.TryGetProperty(typeof(Microsoft.VisualStudio.Text.ITextDocument), out Microsoft.VisualStudio.Text.ITextDocument tdoc) && tdoc is not null)
                {
                    var service = Interop.VaManagedService.Get();
                    int align;
                    // ShouldDisplayNavBar gives the alignment for the file path; 0 is kept as is,
                    // and any other value drops to 0 in diff views.
                    align = service.ShouldDisplayNavBar(tdoc.FilePath);
                    if (align != 0)
                    {
                        bool inDiff;
                        // Do not show navbar for diffs
                        inDiff = dataModel.DataBuffer.Properties.PropertyList.Any(x => x.Key.ToString().StartsWith("Fragments_"));
                        if (inDiff)
                        {
                            align = 0;
                        }
                        else
                        {
                            inDiff = wpfTextViewHost.TextView.Roles.Contains("DIFF");
                            if (inDiff)
                            {
                                align = 0;
                            }
                        }
                    }
                    // A margin is returned even when the alignment ends up 0; that value is passed
                    // through to VaCodeWindowMargin.Create.
                    return new VaTextViewMargin(wpfTextViewHost, align);
                }
            }
            return null;
        }
    }
}
