using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;


namespace TelvoVan.VaCodeInspections.Adornments
{
    /// <summary>
    /// Defines the adornment layer.
    /// </summary>
    [Export(typeof (IWpfTextViewCreationListener))]
    [ContentType("C/C++")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
    
    internal sealed class QuickFixAdornmentLayerProvider : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Defines the editor adornment layer for a squiggle
        /// </summary>
        [Export]
        [Name(QuickFixAdornmentLayerName)]
        [Order(After = "TextMarker")]
        [Order(Before = "Text")]
        [Order(After = "SelectionAndProvisionHighlight")]
#pragma warning disable 649
        public AdornmentLayerDefinition QuickFixAdornmentLayer;
        public const string QuickFixAdornmentLayerName = "QuickFixAdornmentLayer";
#pragma warning restore 649

        [Import]
        internal IEditorFormatMapService EditorFormatMapService = null;//set via MEF

        [Import]
        internal IViewTagAggregatorFactoryService TagAggregatorFactoryService = null;//set via MEF

        public void TextViewCreated(IWpfTextView textView)
        {
            if (textView == null
                || EditorFormatMapService == null
                || TagAggregatorFactoryService == null)
                return;


            VaCodeInspectionsPackage.EnsureLoaded();

            // Get the format map for this view
            var map = EditorFormatMapService.GetEditorFormatMap(textView);
            // It's ok to get into this if statement. It can happen when a C/C++ file initially is calculating Intellisense
            //   and therefore does not possess a project. As soon as it is assigned a project and a configuration, it should
            //   be possible to get the editor format map
            if (map != null)
            {
                new QuickFixAdornmentVisualManager(textView, map, TagAggregatorFactoryService);
            }
        }
    }
}
