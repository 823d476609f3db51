using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using VAOpsWinForms;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// HwOptionsPage allows for the options defined in HwOptions to be specified via
    /// the global VisualStudio Options dialog.
    /// 
    /// Each option page is defined via HwOptionsCtrl which is
    /// associated with HwOptions.  The HwOptions class handles
    /// saving and restoring (and defaulting) the options to and
    /// from the registry.
    /// </summary>
    public class HwOptionsPage : VaOpsPage
    {
        private static bool myIsOpen;

        public HwOptionsPage()
        {
        }

        protected override void OnPageInitialized(object sender, EventArgs args)
        {
            base.OnPageInitialized(sender, args);

            if (!AstHost.IsOptionsLoaded())
            {
                AstHost.SetupOptions(this, HwOptions.SavedInRegistryAndXML);
            }

            var page = Content as HwOptionsCtrl;
            if (page != null)
            {
                page.Init(AstHost.Options);
                page.SetHTMLHelp(this);
            }

            IsOpen = true;
        }

        public override void OnPageApply(object sender, EventArgs args)
        {
            base.OnPageApply(sender, args);

            IsOpen = false;

            if (AstHost.Options == null)
                return;

            var page = Content as HwOptionsCtrl;
            if (page != null)
            {
                page.Apply();
            }

            if (AstHost.Options != null && AstHost.Options.IsDirty)
            {
                QuickInfoSourceManager.ClearAll();

                AstHost.SetupOptions(this, AstHost.Options);
                AstHost.Options.SaveToRegistryAndXML(false);
            }
        }

        public override void OnPageCleanup(object sender, EventArgs args)
        {
            base.OnPageCleanup(sender, args);

            IsOpen = false;

            if (AstHost.Options != null && AstHost.Options.IsDirty)
            {
                // reset any change in options to what they were previously
                AstHost.Options = HwOptions.SavedInRegistryAndXML;
                AstHost.SetupOptions(this, AstHost.Options);
            }
        }

        protected override Control CreateControl()
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateControl");

            HwPackage.EnsureInitialized();

            if (AstHost.Options == null)
            {
                // We are here because the package did not start or force a load of options.
                return new Label { Text = "Source Links package failed to load." };
            }
            else
            {
                return new HwOptionsCtrl(this);
            }
        }

        static internal bool IsOpen
        {
            get { return myIsOpen == true; }
            private set { myIsOpen = value; }
        }
    }
}
