/*
 * Hosts the SourceLinks page in the options dialog and keeps SourceLinkManager.Options in step
 * with what the user does there. Initialization loads the options into the control, Apply copies
 * edits back and, if anything changed, applies and saves them, and Cleanup reverts unsaved changes
 * after a Cancel. A static flag records whether the page is open between initialization and apply
 * or cleanup.
 */
using System;

namespace DradaVia.SourceLinks
{
    public class HwOptionsPage : VAOpsWinForms.VaOpsPage
    {
        /// <summary>
        /// Static, so it is shared by all instances of the page.
        /// </summary>
        private static bool _isOpen = false;

        public HwOptionsPage()
            : base()
        {
        }


        protected override void OnPageInitialized(object sender, EventArgs args)
        {
            base.OnPageInitialized(sender, args);

            // With AST disabled, the saved options are applied before the control reads
            // SourceLinkManager.Options.
            if (!SourceLinkManager.IsAstEnabled())
            {
                SourceLinkManager.ApplyOptions(this, HwOptions.SavedInRegistryAndXML);
            }


            // Content is not always an HwOptionsCtrl; CreateControl returns a Label when the
            // options failed to load.
            HwOptionsCtrl ctrl = this.Content as HwOptionsCtrl;
            if (ctrl != null)
            {
                ctrl.Init(SourceLinkManager.Options);
                ctrl.SetHTMLHelp(this);
            }

            _isOpen = true;
        }

        public override void OnPageApply(object sender, EventArgs args)
        {
            base.OnPageApply(sender, args);
            _isOpen = false;

            if (SourceLinkManager.Options == null)
                return;

            // The control copies its edits into the options first, so the IsDirty check below
            // reflects them.
            HwOptionsCtrl ctrl = this.Content as HwOptionsCtrl;
            if (ctrl != null)
                ctrl.Apply();

            if (SourceLinkManager.Options != null && SourceLinkManager.Options.IsDirty)
            {
                // Cached quick info is cleared before the new options are applied.
                SourceLinkQuickInfo.ClearAll();

                SourceLinkManager.ApplyOptions(this, SourceLinkManager.Options);

                SourceLinkManager.Options.SaveToRegistryAndXML(false);
            }
        }

        public override void OnPageCleanup(object sender, EventArgs args)
        {
            base.OnPageCleanup(sender, args);
            _isOpen = false;

            // if user clicked Cancel make sure we remember the current settings without their unapplied changes
            if (SourceLinkManager.Options != null && SourceLinkManager.Options.IsDirty)
            {
                // Replaces the edited options object with the saved copy.
                SourceLinkManager.Options = HwOptions.SavedInRegistryAndXML;

                SourceLinkManager.ApplyOptions(this, SourceLinkManager.Options);
            }
        }


        protected override System.Windows.Forms.Control CreateControl()
        {
            // The package is loaded first because SourceLinkManager.Options is checked next and
            // may be null until then.
            HwPackage.EnsurePackageLoaded();

            if (SourceLinkManager.Options == null)
            {
                return new System.Windows.Forms.Label { Text = "Source Links package failed to load." };
            }

            return new HwOptionsCtrl(this);
        }


        /// <summary>
        /// Gets a value indicating whether the VaOptions UI for SourceLinks is open.
        /// </summary>
        /// <value>
        /// <c>true</c> if open; otherwise, <c>false</c>.
        /// </value>
        static internal bool IsOpen
        {
            get { return _isOpen; }
            private set { _isOpen = value; }
        }
    }
}
