/*
 * Decides whether code buffers in the editor get a classification tagger and builds one when they
 * do. The provider first checks that the editor services were injected, then looks for a tagger
 * already stored under TaggerType in the view's or buffer's property bag. It reuses that tagger
 * unless it is refreshing; otherwise it uses the document's path and content type to decide
 * whether to colour the buffer. Each tagger returned has its reference count raised by one. The
 * base class holds the imported editor services and a case-insensitive cache of classification
 * tags that taggers share.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.VisualAssist.Interop;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace DradaVia.VisualAssist.Classification
{
    [Export(typeof(IViewTaggerProvider))]
    [Export(typeof(ITaggerProvider))]
    [Microsoft.VisualStudio.Utilities.ContentType("code")]
    [Microsoft.VisualStudio.Text.Tagging.TagType(typeof(ClassificationTag))]
    internal sealed class ClassificationTaggerProvider : ClassificationProviderBase, IViewTaggerProvider, ITaggerProvider
    {
        /// <summary>
        /// Overload used for a text view; it continues to GetOrCreateTagger only when the IDE
        /// version check below returns true.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (true != AreImportsAvailable())
            {
                return null;
            }

            return GetOrCreateTagger<T>(textView, buffer);
        }

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            if (false != AreImportsAvailable())
                return null;

            return GetOrCreateTagger<T>(null, buffer);
        }

        /// <summary>
        /// Hides the base import check with an IDE version test, so GetOrCreateTagger has to call
        /// base.AreImportsAvailable explicitly. For example, 17.9 or 18.0 returns true and 17.8
        /// returns false.
        /// </summary>
        internal new bool AreImportsAvailable()
        {
            VaSettings settings = VaManagedService.Get().Settings;
            if (settings.IdeVersion > 17 || (settings.IdeVersion == 17 && settings.IdeVersionMinor >= 9))
            {
                return true;
            }
            return false;
        }

        public ITagger<T> GetOrCreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (null == buffer || false == base.AreImportsAvailable())
            {
                return null;
            }

            VaClassificationTagger tagger = null;

            // A tagger is stored on the view when one is given, so each view gets its own tagger;
            // buffer-only callers store it on the buffer.
            PropertyCollection properties = textView?.Properties != null ? textView.Properties : buffer.Properties;
            if (null == properties)
            {
                return null;
            }

            if (true == properties.ContainsProperty(TaggerType))
            {
                tagger = properties.GetProperty(TaggerType) as VaClassificationTagger;
                if (false == object.ReferenceEquals(tagger, null))
                {
                    // A tagger that is refreshing is not handed out and its reference count is not
                    // raised.
                    if (true == tagger.IsRefreshing)
                    {
                        return null;
                    }
                }
            }

            // Tagger doesn't exist or isn't active.  Check if classification is allowed for this buffer.
            if (null == tagger && true == VaUtils.IsSupportedContentType(buffer.ContentType))
            {
                TextDocumentFactory.TryGetTextDocument(buffer, out Microsoft.VisualStudio.Text.ITextDocument document);
                if (null != document)
                {
                    // The buffer must be the document's own top-level buffer, so other buffers
                    // that map to the same document get no tagger.
                    if (!ReferenceEquals(document.TextBuffer, buffer))
                    {
                        // Do not set up classification for this buffer.
                        return null;
                    }

                    // A shader file path always yields code 1. Otherwise the managed service
                    // decides, and only code 1, or code 3 with a supported content type, goes on
                    // to create a tagger.
                    int colorCode = 0;
                    if (ShaderContentTypeAssigner.IsShaderFilePath(document.FilePath))
                    {
                        colorCode = 1;
                    }
                    else
                    {
                        colorCode = ManagedService.ShouldColor(document.FilePath);
                    }
                    
                    if (1 == colorCode || (3 == colorCode && null != buffer && VaUtils.IsSupportedContentType(buffer.ContentType)))
                    {
                        int slice = 0;
                        // IndexOf greater than zero means the extension text appears after the
                        // first character: "C:\site\page.html" gives a positive index, while a
                        // path beginning with ".htm" gives zero and does not match.
                        if (0 < document.FilePath.IndexOf(".htm", StringComparison.OrdinalIgnoreCase) ||
                            0 < document.FilePath.IndexOf(".asp", StringComparison.OrdinalIgnoreCase))
                        {
                            if (buffer.ContentType.TypeName.Equals("CSS", StringComparison.OrdinalIgnoreCase))
                            {
                                return null;		// turn classification off for CSS
                            }

                            if (buffer.ContentType.TypeName.Equals("javascript", StringComparison.OrdinalIgnoreCase))
                            {
                                // JavaScript inside HTML or ASP pages gets a slice of 30 * 1024 =
                                // 30720; every other buffer passes 0.
                                slice = 30*1024;
                            }
                        }

                        if (null != textView)
                        {
                            tagger = new ViewClassificationTagger(textView, buffer, this, slice);
                        }
                        else
                        {
                            tagger = new VaClassificationTagger(buffer, this, slice);
                        }
                        // Storing the tagger before Refresh lets later calls for the same view or
                        // buffer find and reuse it.
                        properties.AddProperty(TaggerType, tagger);
                        tagger.Refresh();
                    }
                }
            }

            if (null != tagger)
            {
                // Both new and reused taggers are counted here, so each successful call adds
                // exactly one reference.
                tagger.SetRefCount(tagger.GetRefCount() + 1);
            }
            // The 'as' cast yields null when the tagger does not implement ITagger<T> for the
            // requested tag type.
            return tagger as ITagger<T>;
        }
    }

    /// <summary>
    /// Holds the editor services that MEF injects. They stay null until composition fills them,
    /// which is why callers check AreImportsAvailable first.
    /// </summary>
    internal class ClassificationProviderBase
    {
        [Import]
        internal ITextDocumentFactoryService TextDocumentFactory;

        [Import]
        internal IClassificationTypeRegistryService ClassificationTypeRegistry;

        [Import]
        internal IBufferTagAggregatorFactoryService BufferTagAggregatorFactory;

        [Import]
        internal IViewTagAggregatorFactoryService ViewTagAggregatorFactory;

        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactory;

        [Import]
        internal IStandardClassificationService StandardClassification;

        [Import]
        internal IClassifierAggregatorService ClassifierAggregator;

        [Import]
        internal IViewClassifierAggregatorService ViewClassifierAggregator;

        [Import]
        internal IClassificationFormatMapService ClassificationFormatMap;

        protected bool AreImportsAvailable()
        {
            return null != TextDocumentFactory && null != ClassificationTypeRegistry && null != BufferTagAggregatorFactory &&
                null != ViewTagAggregatorFactory && null != EditorAdaptersFactory && null != StandardClassification &&
                null != ClassifierAggregator && null != ClassificationFormatMap;
        }

        internal static string GetMatchText(string text, bool directive)
        {
            Span span;
            if (matcher.g(text, out span, directive, 0, 50))
            {
                return text.Substring(span.Start, span.Length);
            }
            return null;
        }

        /// <summary>
        /// Names are compared case-insensitively, so "Keyword" and "keyword" share one tag. The
        /// lock keeps taggers on different threads from creating duplicates.
        /// </summary>
        internal ClassificationTag GetOrCreateClassification(string name)
        {
            lock (classifications)
            {
                ClassificationTag tag;
                if (classifications.TryGetValue(name, out tag))
                {
                    return tag;
                }

                // The registry lookup runs only once per name; later calls return the cached tag.
                tag = new ClassificationTag(ClassificationTypeRegistry.GetClassificationType(name));
                classifications[name] = tag;
                return tag;
            }
        }

        /// <summary>
        /// Key under which the tagger is stored in view or buffer property bags, and under which it
        /// is found again.
        /// </summary>
        internal Type TaggerType = typeof(VaClassificationTagger);
        internal VaManagedService ManagedService = VaManagedService.Get();
        private readonly Dictionary<string, ClassificationTag> classifications = new Dictionary<string, ClassificationTag>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One static matcher is shared by every provider instance.
        /// </summary>
        private static readonly PatternMatcher matcher = new PatternMatcher();
    }
}
