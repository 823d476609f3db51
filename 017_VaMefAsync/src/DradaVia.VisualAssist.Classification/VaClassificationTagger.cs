/*
 * Supplies editor classification tags for a Visual Studio text buffer by taking the classification
 * tags other taggers have already produced and recoloring identifier-like spans as variables,
 * types, methods, macros, enum members, namespaces or keywords, plus bold and italic. A request
 * flows from GetTags into GetAllTags, which checks settings and the buffer size, pulls existing
 * tags from a tag aggregator, filters their spans and passes each span through GetClassifications.
 * That method decides the kind from a color hint, a per-content-type ClassificationMap lookup and,
 * for shader buffers, text heuristics. Settings, reclassify and content-type events make it
 * rebuild state and raise TagsChanged over the whole snapshot. A reference count drives the
 * release of resources on Dispose.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DradaVia.VisualAssist.Interop;
using DateTime = System.DateTime;
using ThreadHelper = Microsoft.VisualStudio.Shell.ThreadHelper;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Implements IAccurateTagger so the editor can ask for tags with a cancellation token, and
    /// IDisposable, which here lowers a reference count rather than always freeing resources.
    /// </summary>
    internal class VaClassificationTagger : IAccurateTagger<ClassificationTag>,
                                            IDisposable
    {
        #region Type Classifications

        /// <summary>
        /// Classification tags returned for each recognised kind; they are fetched once from the
        /// host in the constructor and nulled in ReleaseResources.
        /// </summary>
        protected ClassificationTag VarTag;
        protected ClassificationTag ClassTag;
        protected ClassificationTag KeywordTag;
        protected ClassificationTag MethodTag;
        protected ClassificationTag MacroTag;
        protected ClassificationTag EnumMemberTag;
        protected ClassificationTag NamespaceTag;
        protected ClassificationTag BoldTag;
        protected ClassificationTag ItalicTag;

        #endregion


        #region Private Members

        /// <summary>
        /// Provider that creates classifications and the tag aggregator and exposes the shared
        /// managed service whose settings and events this tagger uses.
        /// </summary>
        protected ClassificationProviderBase Host;
        /// <summary>
        /// Source of the classifications already made by other taggers; null until
        /// EnsureTagAggregator creates it, and while null IsReady is false and no tags are
        /// produced.
        /// </summary>
        protected ITagAggregator<IClassificationTag> TagAggregator;
        protected ITextBuffer TextBuffer;
        protected IVsTextBuffer VsTextBuffer;
        /// <summary>
        /// Snapshot length above which GetAllTags produces nothing; zero or less turns the limit
        /// off.
        /// </summary>
        protected int MaxLength;

        /// <summary>
        /// Set while GetAllTags is pulling from the aggregator so that a nested call during that
        /// time yields no tags.
        /// </summary>
        protected bool IsTagging;
        /// <summary>
        /// True when the buffer was recognised as a shader buffer; such buffers skip the
        /// content-type filtering in ShouldClassify and get the extra text heuristics in
        /// GetClassifications.
        /// </summary>
        protected bool IsCodeWindow;
        /// <summary>
        /// True when the buffer's content type is one listed in IsSupportedContentType; it changes
        /// how ShouldClassify and GetClassifications consult ColorCache.
        /// </summary>
        protected bool IsTextContentType;

        /// <summary>
        /// Maps a classification type to an IndexedMode kind for the current content type; replaced
        /// when the content type changes.
        /// </summary>
        protected ClassificationMap ColorCache;

        /// <summary>
        /// Backing flag for IsRefreshing, set only for the duration of Refresh.
        /// </summary>
        private bool isRefreshing;
        /// <summary>
        /// Usage count read and written by GetRefCount and SetRefCount; Dispose releases resources
        /// when it falls to zero.
        /// </summary>
        private int referenceCount;

        /// <summary>
        /// Delegate behind the TagsChanged event, updated with a compare-and-swap loop in the
        /// accessors.
        /// </summary>
        private EventHandler<SnapshotSpanEventArgs> mTagsChanged;

        /// <summary>
        /// Name of the classification currently used for ItalicTag; OnSettingsChanged compares
        /// against it so the tag is refetched only when the font-specific name differs.
        /// </summary>
        protected string ItalicFormatKey = "vax_type_italic";
        #endregion

        #region Constructors

        /// <summary>
        /// Must run on the UI thread because it talks to the editor adapters and registers for
        /// buffer events.
        /// </summary>
        public VaClassificationTagger(ITextBuffer buffer, ClassificationProviderBase psrPackage, int inMaxFileSize)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Each name is turned into a ClassificationTag once, so GetClassifications can hand
            // out these shared instances without further lookups.
            VarTag = psrPackage.GetOrCreateClassification("vax_type_var");
            ClassTag = psrPackage.GetOrCreateClassification("vax_type_class");
            KeywordTag = psrPackage.GetOrCreateClassification("keyword");
            MethodTag = psrPackage.GetOrCreateClassification("vax_type_method");
            MacroTag = psrPackage.GetOrCreateClassification("vax_type_macro");
            EnumMemberTag = psrPackage.GetOrCreateClassification("vax_type_enum_member");
            NamespaceTag = psrPackage.GetOrCreateClassification("vax_type_namespace");
            BoldTag = psrPackage.GetOrCreateClassification("vax_type_bold");
            ItalicTag = psrPackage.GetOrCreateClassification("vax_type_italic");

            TextBuffer = buffer;
            // Subscribed here and removed in ReleaseResources, so the handler stays attached for
            // the tagger's whole life.
            TextBuffer.ContentTypeChanged += OnContentTypeChanged;

            // Gets the legacy buffer interface for this editor buffer; it is compared in
            // OnReclassify and passed to the color hint query.
            VsTextBuffer = psrPackage.EditorAdaptersFactory.GetBufferAdapter(buffer);
            MaxLength = inMaxFileSize;
            // A missing adapter counts as not a shader buffer.
            IsCodeWindow = VsTextBuffer != null && ShaderContentTypeAssigner.IsShaderBuffer(VsTextBuffer);

            Host = psrPackage;
            // Host must already be assigned because IsSupportedContentType reads
            // Host.ManagedService.Settings.
            IsTextContentType = TextBuffer != null && IsSupportedContentType(TextBuffer.ContentType);

            // Starts the count at zero; Dispose subtracts one per call, and callers can raise it
            // with SetRefCount.
            SetRefCount(0);
            // Both service events are unsubscribed in ReleaseResources, which keeps the service
            // from holding this tagger once it is released.
            Host.ManagedService.Settings.OnSettingsChanged += OnSettingsChanged;
            Host.ManagedService.OnReclassify += OnReclassify;

            // The cache is built for the buffer's content type at construction;
            // OnContentTypeChanged clears it and builds a new one when the type changes.
            ColorCache = new ClassificationMap(buffer.ContentType, psrPackage, 128);
        }

        #endregion


        #region IDisposable

        /**
         *  Sets up fonts and colors when editor started and when options changed.
         */
        protected virtual void OnSettingsChanged(object sender, EventArgs args)
        {
            // Default italic classification, kept when the font cannot be read or its face name is
            // not in the list below.
            string claTypeItalic = "vax_type_italic";

            // The font and color storage service is a UI-thread service, so this throws if called
            // from another thread.
            ThreadHelper.ThrowIfNotOnUIThread("OnSettingsChanged");

            try
            {
                // The service may be unavailable; in that case the default italic key is kept and
                // only the refresh below happens.
                var fac = Package.GetGlobalService(typeof(SVsFontAndColorStorage));
                if (fac is IVsFontAndColorStorage fontColor)
                {
                    // Opens the category with this GUID read-only with defaults loaded, so the
                    // face name read next is the one currently in effect.
                    Guid textEditorCategory = new Guid("A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0");

                    if (fontColor.OpenCategory(ref textEditorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY)) ==
                                                                    VSConstants.S_OK)
                    {
                        // Passing null for the LOGFONTW array asks only for the FontInfo, whose
                        // bstrFaceName is the face name switched on below.
                        LOGFONTW[] pFaceName = null;
                        var fontInfos = new FontInfo[1];

                        if (fontColor.GetFont(pFaceName, fontInfos) == VSConstants.S_OK)
                        {
                            // Maps each listed face name to its own italic classification name;
                            // any other face leaves the default, so a face missing from this list
                            // gets the plain italic classification.
                            switch (fontInfos[0].bstrFaceName)
                            {
                                case "Cascadia Mono":
                                    claTypeItalic = "vax_type_italic_cascadia_mono";
                                    break;
                                case "Cascadia Mono ExtraLight":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_extralight";
                                    break;
                                case "Cascadia Mono Light":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_light";
                                    break;
                                case "Cascadia Mono SemiBold":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_semibold";
                                    break;
                                case "Cascadia Mono SemiLight":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_semilight";
                                    break;
                                case "Cascadia Code":
                                    claTypeItalic = "vax_type_italic_cascadia_code";
                                    break;
                                case "Cascadia Code ExtraLight":
                                    claTypeItalic = "vax_type_italic_cascadia_code_extralight";
                                    break;
                                case "Cascadia Code Light":
                                    claTypeItalic = "vax_type_italic_cascadia_code_light";
                                    break;
                                case "Cascadia Code SemiBold":
                                    claTypeItalic = "vax_type_italic_cascadia_code_semibold";
                                    break;
                                case "Cascadia Code SemiLight":
                                    claTypeItalic = "vax_type_italic_cascadia_code_semilight";
                                    break;
                                case "Cascadia Mono PL":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_pl";
                                    break;
                                case "Cascadia Mono PL ExtraLight":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_pl_extralight";
                                    break;
                                case "Cascadia Mono PL Light":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_pl_light";
                                    break;
                                case "Cascadia Mono PL SemiBold":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_pl_semibold";
                                    break;
                                case "Cascadia Mono PL SemiLight":
                                    claTypeItalic = "vax_type_italic_cascadia_mono_pl_semilight";
                                    break;
                                case "Cascadia Code PL":
                                    claTypeItalic = "vax_type_italic_cascadia_code_pl";
                                    break;
                                case "Cascadia Code PL ExtraLight":
                                    claTypeItalic = "vax_type_italic_cascadia_code_pl_extralight";
                                    break;
                                case "Cascadia Code PL Light":
                                    claTypeItalic = "vax_type_italic_cascadia_code_pl_light";
                                    break;
                                case "Cascadia Code PL SemiBold":
                                    claTypeItalic = "vax_type_italic_cascadia_code_pl_semibold";
                                    break;
                                case "Cascadia Code PL SemiLight":
                                    claTypeItalic = "vax_type_italic_cascadia_code_pl_semilight";
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Closed only when OpenCategory succeeded, since it sits inside that
                        // branch.
                        fontColor.CloseCategory();
                    }
                }
            }
            catch (Exception)
            {
                // Nothing to do
            }

            // Fetching a new classification only on a change avoids replacing ItalicTag on every
            // settings event when the font is the same.
            if (ItalicFormatKey != claTypeItalic)
            { // Only change when required
                ItalicFormatKey = claTypeItalic;
                ItalicTag = Host.GetOrCreateClassification(ItalicFormatKey);
            }

            // Raises TagsChanged over the whole current snapshot so the editor asks for tags again
            // with the new settings and italic tag; skipped once the buffer has been released.
            if (TextBuffer != null)
            {
                RaiseFullTagsChanged(TextBuffer.CurrentSnapshot);
            }
        }


        /// <summary>
        /// The service raises this for documents in general, so the buffer comparison limits the
        /// full refresh to the document this tagger serves.
        /// </summary>
        protected virtual void OnReclassify(object sender, ReclassifyEventArgs e)
        {
                // Make sure sender is our document
                if (TextBuffer != null && e.VsTextBuffer == VsTextBuffer)
                {
                    RaiseFullTagsChanged(TextBuffer.CurrentSnapshot);
                }
        }

        /**
         *  The IDispose interface is used directly by the editor to manage references
         *  on the classifier. So we cannot rely on it to be used just to release resources.
         *  We handle this specially by counting usages and releasing resources when we really
         *  know we are done.
         */
        public void Dispose()
        {
            // Each Dispose call takes one off the count; resources go only when the result is
            // exactly zero, so extra calls after that move the count below zero and release
            // nothing.
            int current = GetRefCount();
            SetRefCount(current - 1);

            if (GetRefCount() == 0)
            {
                ReleaseResources();
            }
        }
        #endregion

        #region Protected Functions

        /// <summary>
        /// Creates the tag aggregator if it is missing; IsRefreshing is true only while that runs
        /// and is reset even if creation throws.
        /// </summary>
        public void Refresh()
        {
            try
            {
                IsRefreshing = true;
                EnsureTagAggregator();
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Rebuilds every piece of state that depends on the content type: the color cache, the
        /// supported-type flag and the aggregator.
        /// </summary>
        protected virtual void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs args)
        {
            // The old cache is cleared before being dropped; the null check covers a cache that
            // was never built.
            ColorCache?.ClearCache();
            ColorCache = new ClassificationMap(args.AfterContentType, Host, 128);
            IsTextContentType = IsSupportedContentType(args.AfterContentType);

            // Releasing first is needed because EnsureTagAggregator only creates an aggregator
            // when the field is null.
            ReleaseTagAggregator();

            EnsureTagAggregator();
        }

        /// <summary>
        /// Creates the aggregator only when none exists, the buffer is still attached and VaUtils
        /// accepts the content type, so repeated calls are harmless.
        /// </summary>
        protected virtual void EnsureTagAggregator()
        {
            if (TagAggregator == null && TextBuffer != null)
            {
                // Uses VaUtils' own content-type check, not this class's IsSupportedContentType,
                // so the two may accept different types.
                if (VaUtils.IsSupportedContentType(TextBuffer.ContentType))
                {
                    TagAggregator = Host.BufferTagAggregatorFactory.CreateTagAggregator<IClassificationTag>(TextBuffer);
                }
            }
        }

        /// <summary>
        /// Returns null once the buffer has been released, which callers handle with a
        /// null-conditional.
        /// </summary>
        protected virtual PropertyCollection GetProperties()
        {
            return TextBuffer?.Properties;
        }


        /// <summary>
        /// Disposes the aggregator and clears the field so a later EnsureTagAggregator builds a
        /// fresh one.
        /// </summary>
        private void ReleaseTagAggregator()
        {
            if (TagAggregator != null)
            {
                // Release IAggretator
                TagAggregator.Dispose();
                TagAggregator = null;
            }
        }

        /**
         *  Free resources. The IDisposable may be called several times
         */
        protected virtual void ReleaseResources()
        {
            //
            // Clear references
            //
            VarTag = null;
            // Nulling the tags drops the shared instances; GenerateTags and GetClassifications
            // would hand out null if they ran after this.
            ClassTag = null;
            KeywordTag = null;
            MethodTag = null;
            MacroTag = null;
            EnumMemberTag = null;
            NamespaceTag = null;
            BoldTag = null;
            ItalicTag = null;

            // Removes the entry keyed by the host's tagger type from the buffer properties; this
            // has to happen before TextBuffer is nulled because GetProperties reads it.
            GetProperties()?.RemoveProperty(Host.TaggerType);

            if (TextBuffer != null)
            {
                // Unhooking before nulling the field stops later content-type changes from calling
                // into a released tagger.
                TextBuffer.ContentTypeChanged -= OnContentTypeChanged;
                TextBuffer = null;
            }
            VsTextBuffer = null;

            //
            // Release
            //
            ReleaseTagAggregator();

            // Free events
            Host.ManagedService.Settings.OnSettingsChanged -= OnSettingsChanged;
            // Unsubscribing from the service events lets the service stop referencing this tagger.
            Host.ManagedService.OnReclassify -= OnReclassify;
        }

        /// <summary>
        /// Public to read, settable only inside this class, by Refresh.
        /// </summary>
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            private set { isRefreshing = value; }
        }

        /// <summary>
        /// Public accessor pair for the reference count so outside code can raise it for each extra
        /// user of the same tagger.
        /// </summary>
        public int GetRefCount()
        {
            return referenceCount;
        }

        public void SetRefCount(int value)
        {
            referenceCount = value;
        }

        #endregion

        #region Events

        /// <summary>
        /// The accessors use a compare-and-swap loop instead of a lock so subscribers can be added
        /// or removed from any thread without losing a concurrent change.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged
        {
            add
            {
                // The field is read once; each pass combines against the value it last saw.
                var weakHandler = mTagsChanged;
                EventHandler<SnapshotSpanEventArgs> newHandler, oldHandler;

                do
                {
                    oldHandler = weakHandler;
                    newHandler = (EventHandler<SnapshotSpanEventArgs>)Delegate.Combine(oldHandler, value);
                    // CompareExchange stores the new delegate only if the field still holds
                    // oldHandler and returns what it found; a different value means another thread
                    // got in first, so the loop retries with that value.
                    weakHandler = System.Threading.Interlocked.CompareExchange(ref mTagsChanged, newHandler, oldHandler);
                }
                while (weakHandler != oldHandler);
            }
            // Same loop as add, using Delegate.Remove; removing a handler that is not present
            // leaves the delegate unchanged.
            remove
            {
                var weakHandler = mTagsChanged;
                EventHandler<SnapshotSpanEventArgs> newHandler, oldHandler;
                
                do
                {
                    oldHandler = weakHandler;
                    newHandler = (EventHandler<SnapshotSpanEventArgs>)Delegate.Remove(oldHandler, value);
                    weakHandler = System.Threading.Interlocked.CompareExchange(ref mTagsChanged, newHandler, oldHandler);
                }
                while (weakHandler != oldHandler);
            }
        }

        #endregion

        #region IClassifier Functions

        /// <summary>
        /// Both the buffer and the aggregator are needed to produce tags; derived classes can add
        /// conditions.
        /// </summary>
        protected virtual bool IsReady
        {
            get
            {
                return TextBuffer != null && TagAggregator != null;
            }
        }

        /// <summary>
        /// Plain editor entry point; it runs the same path as GetAllTags without cancellation.
        /// </summary>
        public IEnumerable<ITagSpan<ClassificationTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return GetAllTags(spans, CancellationToken.None);
        }

        /// <summary>
        /// Returns true only for a non-null content type whose lower-cased name is in the list
        /// below, and only when the settings report an IDE version of at least 16; otherwise it
        /// returns false.
        /// </summary>
        internal bool IsSupportedContentType(IContentType inContentType)
        {
            if (inContentType != null)
            {
                if (Host.ManagedService.Settings.IdeVersion >= 16) // 2019 or greater
                {
                    string ct = inContentType.TypeName;
                    // Lower-casing makes the match case-insensitive, so for example "CSharp" and
                    // "csharp" both match.
                    switch (ct.ToLower())
                    {
                        case "csharp":
                        case "basic":
                        case "htmlx":
                        case "html":
                        case "xaml":
                        case "xml":
                        case "css":
                        case "jscript":
                        case "javascript":
                        case "plaintext":
                        case "vbscript":
                        case "razor.c#":
                        case "razor.vb":
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a span with this classification is worth looking at. It returns use, and
        /// through noCodeUpdate reports a rejected span whose classification name begins with "User
        /// Types", which callers still process.
        /// </summary>
        protected bool ShouldClassify(IClassificationType taggedClassification, out bool noCodeUpdate)
        {
            noCodeUpdate = false;

            // Shader buffers classify every span and never set noCodeUpdate.
            if (IsCodeWindow)
            {
                return true;
            }

            bool use;

            // For unsupported content types, a span qualifies when its classification name
            // contains "identifier", or when it contains "name" and the cache gives a kind below
            // Value8; && binds tighter than ||, so an "identifier" match alone is enough.
            if (!IsTextContentType)
            {
                String name = taggedClassification.Classification;

                use = name.IndexOf("identifier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      name.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 &&
                      ColorCache.FindKind(taggedClassification) < IndexedMode.Value8;
            }
            else
            {
                // For supported content types only the cached kind counts, whatever the
                // classification is called.
                use = ColorCache.FindKind(taggedClassification) < IndexedMode.Value8;
            }

            if (!IsCodeWindow && !use)
            {
                // IndexOf == 0 means the name starts with "User Types"; GetClassifications then
                // keeps only bold or italic tags for such spans.
                noCodeUpdate = taggedClassification.Classification.IndexOf("User Types") == 0;
            }

            return use;
        }

        #endregion

        /**
         *  Gets the hierarchical secondary FORMATTED strings from an IClassificationType string
         */
        private string GetBaseTypes(IClassificationType ict)
        {
            // Builds the semicolon-separated chain of the type and its base types through
            // AppendClassificationPath.
            var sb = new StringBuilder();
            AppendClassificationPath(ict, sb);
            return sb.ToString();
        }
        
        #region IClassifier

        /// <summary>
        /// Hook for derived classes to record the flags chosen for a span at a line, position and
        /// line hash; the base does nothing.
        /// </summary>
        protected virtual void OnLineClassified(int line, int pos, int endPos, ClassificationFlags flags)
        {
        }

        /// <summary>
        /// Hook for derived classes to return flags saved for a span; the base returns None, so
        /// GetClassifications always goes on to compute the tags.
        /// </summary>
        protected virtual ClassificationFlags GetLineKind(int line, int pos, int hash)
        {
            return ClassificationFlags.None;
        }

        /// <summary>
        /// Turns saved flags back into tags: bold first, then italic, then at most one kind tag
        /// chosen from the bits kept by masking with Value15.
        /// </summary>
        private IEnumerable<ClassificationTag> GenerateTags(ClassificationFlags flags)
        {
            // Bold and italic are separate bits, so a span can get both plus a kind tag.
            if (flags.HasFlag(ClassificationFlags.Flag16))
            {
                yield return BoldTag;
            }

            if (flags.HasFlag(ClassificationFlags.Flag32))
            {
                yield return ItalicTag;
            }

            // Masking removes the style bits before the switch, so a value that also has Flag16 or
            // Flag32 still matches its kind case; a masked value outside the listed cases adds no
            // kind tag.
            switch (flags & ClassificationFlags.Value15)
            {
                case ClassificationFlags.Flag2:
                    yield return VarTag;
                    break;
                case ClassificationFlags.Flag3:
                    yield return ClassTag;
                    break;
                case ClassificationFlags.Flag4:
                    yield return KeywordTag;
                    break;
                case ClassificationFlags.Flag5:
                    yield return MethodTag;
                    break;
                case ClassificationFlags.Flag6:
                    yield return MacroTag;
                    break;
                case ClassificationFlags.Flag7:
                    yield return EnumMemberTag;
                    break;
                case ClassificationFlags.Flag8:
                    yield return NamespaceTag;
                    break;
            }
        }


        /// <summary>
        /// Fills tags with the tags for one span and returns how many it added; zero means the
        /// caller yields nothing for this span. The ref parameters keep the current line, its text
        /// and hash between calls so consecutive spans on one line share a single text read. It
        /// throws nothing: any exception is swallowed and the count so far is returned.
        /// </summary>
        private int GetClassifications(List<TagSpan<ClassificationTag>> tags,
                                         IClassificationType taggedClassification,
                                         SnapshotSpan span,
                                         VaSettings settings,
                                         bool noCodeUpdate,
                                         ref string lineText,
                                         ref ITextSnapshotLine cachedLine,
                                         ref string cachedline,
                                         ref int cacheHash)
        {
            try
            {
                // The list is shared across calls, so it is emptied first; results from the
                // previous span must be consumed before this runs.
                tags.Clear();

                // lineText is cleared on every call and filled only when a new line is loaded
                // below, so the checks that read it see text only for the first span examined on
                // each line.
                lineText = null;

                SnapshotPoint currentSP = span.Start;
                int position = currentSP.Position;

                // Reuses the cached line when it still contains the span's start, which avoids a
                // line lookup for each span on the same line.
                ITextSnapshotLine line = cachedLine?.Extent.Contains(span.Start) == true
                    ? cachedLine
                    : span.Snapshot.GetLineFromPosition(position);

                if (line == null)
                {
                    return 0;
                }

                // Offset of the span within its line; for example a span at position 120 on a line
                // starting at 100 gives linePos 20.
                int linePos = position - line.Start.Position;
                // Spans that start further into a line than MaxLineClassifyLength get no tags,
                // which limits work on very long lines.
                if (linePos > settings.MaxLineClassifyLength)
                {
                    return 0;
                }

                // On a new line the text, including its line break, and its hash are refreshed;
                // the hash is what the cache hooks receive as the line identity.
                if (cachedLine != line)
                {
                    cachedline = line.GetTextIncludingLineBreak();
                    cacheHash = cachedline.GetHashCode();

                    cachedLine = line;

                    // Only shader buffers compute lineText, the match text used by the if/el macro
                    // check and checked for null before the shader heuristics.
                    if (IsCodeWindow)
                    {
                        lineText = ClassificationProviderBase.GetMatchText(cachedline, true);
                    }
                }

                // Check the cache
                var missing = GetLineKind(line.LineNumber, linePos, cacheHash);
                // Flags returned by a derived class's GetLineKind are turned straight into tags,
                // skipping the rest.
                if (missing != ClassificationFlags.None)
                {
                    foreach (ClassificationTag format in GenerateTags(missing))
                    {
                        tags.Add(new TagSpan<ClassificationTag>(span, format));
                    }

                    return tags.Count;
                }


                // Supported content types get their kind from the cache; for the others Value8 is
                // used here as the starting point.
                IndexedMode classificationFontPriority = IsTextContentType ? ColorCache.FindKind(taggedClassification) : IndexedMode.Value8;

                // In a supported content type a kind of Value8 or higher means nothing is tagged
                // for this span.
                if (IsTextContentType && classificationFontPriority >= IndexedMode.Value8)
                {
                    tags.Clear();
                    return 0;
                }


                var neverCachedFlags = ClassificationFlags.None;
                // For the Value6 kind a span is tagged as a macro only when lineText starts with
                // "if" or "el"; otherwise it gets no tags.
                if (classificationFontPriority == IndexedMode.Value6)
                {
                    if (lineText != null)
                    {
                        if (lineText.StartsWith("if") || lineText.StartsWith("el"))
                        {
                            neverCachedFlags |= ClassificationFlags.Flag6;
                            OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                            tags.Add(new TagSpan<ClassificationTag>(span, MacroTag));
                            return tags.Count;
                        }
                    }

                    tags.Clear();
                    return 0;
                }

                bool hasColor = false;
                // Asks for the color attributes at this offset of the line text; the hint's
                // ColorID, Bold and Italic steer the rest of the method.
                var pHint = new VAMEF_ColorAttribute(VsTextBuffer, cachedline, linePos, 0, 1);

                // When the hint gives no real color (default, plain text or undefined), the cache
                // kind is looked up again even for unsupported content types, and hasColor records
                // whether it is below Value8.
                if (pHint.ColorID == default(VAColors) || pHint.ColorID == VAColors.C_Text || pHint.ColorID == VAColors.C_Undefined)
                {
                    classificationFontPriority = ColorCache.FindKind(taggedClassification);
                    hasColor = classificationFontPriority < IndexedMode.Value8;
                }

                // Bold and italic are added before the kind tag, so a span can return a style tag
                // alone or together with a kind tag.
                if (pHint.Bold)
                {
                    neverCachedFlags |= ClassificationFlags.Flag16;
                    tags.Add(new TagSpan<ClassificationTag>(span, BoldTag));
                }
                if (pHint.Italic)
                {
                    neverCachedFlags |= ClassificationFlags.Flag32;
                    tags.Add(new TagSpan<ClassificationTag>(span, ItalicTag));
                }

                // Spans that ShouldClassify rejected with noCodeUpdate stop here with only their
                // style tags, after the hook is told the style flags.
                if (!IsCodeWindow && noCodeUpdate)
                {
                    OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                    return tags.Count;
                }

                // A span the hint colors as a comment gets no tags at all, including any bold or
                // italic already added.
                if (pHint.ColorID == VAColors.C_Comment)
                {
                    tags.Clear();
                    return 0;
                }

                // Shader heuristics run only in shader buffers, when lineText is null and
                // extension registration is enabled.
                if (IsCodeWindow && lineText == null && ShaderContentTypeAssigner.IsFileExtensionRegistrationEnabled)
                {
                    string strSpan = span.GetText();
                    if (ShaderContentTypeAssigner.IsShaderKeyword(strSpan))
                    {
                        // The case of the first letter separates a keyword from a type name among
                        // shader keywords.
                        if (Char.IsLower(strSpan[0]))
                        { // ie "myclass c, d;"
                            neverCachedFlags |= ClassificationFlags.Flag4;
                            tags.Add(new TagSpan<ClassificationTag>(span, KeywordTag));
                        }
                        else
                        {
                            neverCachedFlags |= ClassificationFlags.Flag3;
                            tags.Add(new TagSpan<ClassificationTag>(span, ClassTag));
                        }
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                        return tags.Count;
                    }

                    // A span recognised as a semantic name is tagged as a macro.
                    if (ShaderContentTypeAssigner.IsSemanticName(strSpan))
                    {
                        neverCachedFlags |= ClassificationFlags.Flag6;
                        tags.Add(new TagSpan<ClassificationTag>(span, MacroTag));
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                        return tags.Count;
                    }

                    if (pHint.ColorID == default(VAColors) || pHint.ColorID == VAColors.C_Text ||
                        pHint.ColorID == VAColors.C_Undefined)
                    {
                        // The neighbour checks run only when the hint gave no real color and
                        // shader classification is enabled.
                        if (ShaderContentTypeAssigner.IsShaderClassificationEnabled)
                        {
                            // Walks left to the nearest non-whitespace character and stops there:
                            // in "x : Foo" the span Foo sees ':' and becomes a macro, and in
                            // "[Foo" it sees '[' and becomes a class; any other character ends the
                            // search.
                            for (int i = linePos - 1; i >= 0; --i)
                            {
                                if (!Char.IsWhiteSpace(cachedline[i]))
                                {
                                    if (cachedline[i] == ':')
                                    {
                                        neverCachedFlags |= ClassificationFlags.Flag6;
                                        tags.Add(new TagSpan<ClassificationTag>(span, MacroTag));
                                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                                        return tags.Count;
                                    }

                                    if (cachedline[i] == '[')
                                    {
                                        neverCachedFlags |= ClassificationFlags.Flag3;
                                        tags.Add(new TagSpan<ClassificationTag>(span, ClassTag));
                                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                                        return tags.Count;
                                    }
                                    break;
                                }
                            }

                            // Walks right from the end of the span to the nearest non-whitespace
                            // character; in "Foo (" that character is '(', so Foo is tagged as a
                            // method.
                            for (int i = linePos + span.Length; i < cachedline.Length; ++i)
                            {
                                if (!Char.IsWhiteSpace(cachedline[i]))
                                {
                                    if (cachedline[i] == '(')
                                    {
                                        neverCachedFlags |= ClassificationFlags.Flag5;
                                        tags.Add(new TagSpan<ClassificationTag>(span, MethodTag));
                                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);
                                        return tags.Count;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }

                // Tags from the cached kind are used only when the kind is below Value8 and the
                // content type is supported, the hint gave a fallback color, or the hint color is
                // the default.
                if (classificationFontPriority < IndexedMode.Value8)
                {
                    // Each case adds one kind tag, records its flag through OnLineClassified and
                    // returns; ApplyColor has an empty body, so those calls change nothing.
                    if (IsTextContentType || hasColor || pHint.ColorID == default(VAColors))
                    {
                        switch (classificationFontPriority)
                        {
                            case IndexedMode.Value0:
                                ApplyColor(VAColors.C_Var);

                                neverCachedFlags |= ClassificationFlags.Flag2;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, VarTag));
                                return tags.Count;

                            case IndexedMode.Value1:
                                ApplyColor(VAColors.C_Type);

                                neverCachedFlags |= ClassificationFlags.Flag3;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, ClassTag));
                                return tags.Count;

                            case IndexedMode.Value2:
                                ApplyColor(VAColors.C_Function);

                                neverCachedFlags |= ClassificationFlags.Flag5;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, MethodTag));
                                return tags.Count;

                            case IndexedMode.Value3:
                                ApplyColor(VAColors.C_Macro);

                                neverCachedFlags |= ClassificationFlags.Flag6;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, MacroTag));
                                return tags.Count;

                            case IndexedMode.Value4:
                                ApplyColor(VAColors.C_EnumMember);

                                neverCachedFlags |= ClassificationFlags.Flag7;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, EnumMemberTag));
                                return tags.Count;

                            case IndexedMode.Value5:
                                ApplyColor(VAColors.C_Namespace);

                                neverCachedFlags |= ClassificationFlags.Flag8;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                tags.Add(new TagSpan<ClassificationTag>(span, NamespaceTag));
                                return tags.Count;

                            // This case records Flag1 but adds no kind tag, so it returns only the
                            // style tags already in the list.
                            case IndexedMode.Value9:

                                neverCachedFlags |= ClassificationFlags.Flag1;
                                OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                                ApplyColor(VAColors.C_Keyword);
                                return tags.Count;

                            case IndexedMode.Value10:
                                return tags.Count;
                        }
                    }
                }

                // When the cache path did not decide, the hint's own color picks the kind tag; any
                // other color falls through and only the style tags are returned.
                switch (pHint.ColorID)
                {
                    case VAColors.C_Var:
                        neverCachedFlags |= ClassificationFlags.Flag2;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, VarTag));
                        return tags.Count;

                    case VAColors.C_Type:
                        neverCachedFlags |= ClassificationFlags.Flag3;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, ClassTag));
                        return tags.Count;

                    case VAColors.C_Function:
                        neverCachedFlags |= ClassificationFlags.Flag5;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, MethodTag));
                        return tags.Count;

                    case VAColors.C_Macro:
                        neverCachedFlags |= ClassificationFlags.Flag6;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, MacroTag));
                        return tags.Count;

                    case VAColors.C_EnumMember:
                        neverCachedFlags |= ClassificationFlags.Flag7;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, EnumMemberTag));
                        return tags.Count;

                    case VAColors.C_Namespace:
                        neverCachedFlags |= ClassificationFlags.Flag8;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, NamespaceTag));
                        return tags.Count;

                    case VAColors.C_Keyword:
                        neverCachedFlags |= ClassificationFlags.Flag4;
                        OnLineClassified(line.LineNumber, linePos, cacheHash, neverCachedFlags);

                        tags.Add(new TagSpan<ClassificationTag>(span, KeywordTag));
                        return tags.Count;
                }
            }
            catch (Exception)
            {
            }

            // Also reached after a swallowed exception, so callers may get the partial tags added
            // before it.
            return tags.Count;
        }


        /// <summary>
        /// Classifies a sequence of ClassificationSpan values using one line cache for the whole
        /// sequence; it yields each tag produced for a span before the next span is examined.
        /// </summary>
        private IEnumerable<TagSpan<ClassificationTag>> ClassifyClassificationSpans(IEnumerable<ClassificationSpan> spans, VaSettings settings, CancellationToken cancel)
        {
            // Drops empty spans, keeps spans longer than five characters, and keeps shorter ones
            // only if they start with a letter, digit or underscore: "->" is dropped, "_x" and
            // "operator" are kept.
            IEnumerable<ClassificationSpan> FilterClassifications(IEnumerable<ClassificationSpan> source)
            {
                foreach (var classificationSpan in source)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        yield break;
                    }
                    if (classificationSpan.Span.IsEmpty)
                    {
                        continue;
                    }
                    if (classificationSpan.Span.Length > 5)
                    {
                        yield return classificationSpan;
                        continue;
                    }
                    char first = classificationSpan.Span.Start.GetChar();
                    if (Char.IsLetterOrDigit(first) || first == '_')
                    {
                        yield return classificationSpan;
                    }
                }
            }

            // A token already cancelled yields nothing; later cancellation ends the filter and so
            // the loop.
            if (cancel.IsCancellationRequested)
            {
                yield break;
            }

            // Line cache state is shared across all spans here, so spans on the same line reuse
            // the text read for the first.
            string lineText = null;
            ITextSnapshotLine cachedLine = null;
            string cachedline = string.Empty;
            int cacheHash = 0;
            var tempSpanTags = new List<TagSpan<ClassificationTag>>();

            foreach (var subSpan in FilterClassifications(spans))
            {
                // The non-short-circuit | combines use and noCodeUpdate, so a span goes on to
                // GetClassifications when either is true and is skipped when it returns zero tags.
                if (!(ShouldClassify(subSpan.ClassificationType, out var noCodeUpdate) | noCodeUpdate) || 0 >= GetClassifications(tempSpanTags,
                                                        subSpan.ClassificationType,
                                                        subSpan.Span,
                                                        settings,
                                                        noCodeUpdate,
                                                        ref lineText,
                                                        ref cachedLine,
                                                        ref cachedline,
                                                        ref cacheHash))
                {
                    continue;
                }

                // The list is yielded before the next GetClassifications call clears it.
                foreach (var tagSpan in tempSpanTags)
                {
                    yield return tagSpan;
                }
            }
        }

        /// <summary>
        /// Main classification path: for each tag from the aggregator it checks the classification
        /// once, maps the tag's span onto the requested snapshot and classifies each resulting
        /// span.
        /// </summary>
        private IEnumerable<TagSpan<ClassificationTag>> ClassifyTaggedSpans(IEnumerable<IMappingTagSpan<IClassificationTag>> originalSpans, VaSettings settings, ITextSnapshot snapshot, CancellationToken cancel)
        {
            IEnumerable<SnapshotSpan> FilterSnapshotSpans(IEnumerable<SnapshotSpan> source)
            {
                foreach (var snapshotSpan in source)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        yield break;
                    }
                    if (snapshotSpan.IsEmpty)
                    {
                        continue;
                    }
                    if (snapshotSpan.Length > 5)
                    {
                        yield return snapshotSpan;
                        continue;
                    }
                    char first = snapshotSpan.Start.GetChar();
                    if (first == '_' || Char.IsLetterOrDigit(first))
                    {
                        yield return snapshotSpan;
                    }
                }
            }

            // A null input sequence yields nothing.
            var tempSpans = originalSpans == null ? null : new List<TagSpan<ClassificationTag>>();

            if (tempSpans != null)
            {
                foreach (var mappingSpan in originalSpans)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    // The check is made once per aggregator tag, because every span mapped from
                    // that tag has the same classification type.
                    if (!(ShouldClassify(mappingSpan.Tag.ClassificationType, out var noCodeUpdate) | noCodeUpdate))
                    {
                        continue;
                    }
                    // The line cache is reset for each aggregator tag, so it is shared only among
                    // the pieces that one tag maps to.
                    string lineText = null;

                    ITextSnapshotLine cachedLine = null;
                    string cachedline = string.Empty;
                    int cacheHash = 0;

                    // GetSpans can split one mapping span into several snapshot spans; each passes
                    // the same filter as in ClassifyClassificationSpans.
                    foreach (var subSpan in FilterSnapshotSpans(mappingSpan.Span.GetSpans(snapshot)))
                    {
                        // A zero count means no tags for this piece; otherwise the list is yielded
                        // before the next call clears it.
                        if (0 >= GetClassifications(tempSpans,
                                                                mappingSpan.Tag.ClassificationType,
                                                                subSpan,
                                                                settings,
                                                                noCodeUpdate,
                                                                ref lineText,
                                                                ref cachedLine,
                                                                ref cachedline,
                                                                ref cacheHash))
                        {
                            continue;
                        }

                        foreach (var tagSpan in tempSpans)
                        {
                            yield return tagSpan;
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Produces nothing while a call is in progress, before the aggregator exists, for an empty
        /// request or an empty first span, when coloring is disabled in settings, or for a snapshot
        /// larger than MaxLength.
        /// </summary>
        public virtual IEnumerable<ITagSpan<ClassificationTag>> GetAllTags(NormalizedSnapshotSpanCollection spans, CancellationToken cancel)
        {
            // Checking IsTagging first makes a nested call during aggregation return nothing
            // instead of recursing.
            if (IsTagging || !IsReady || spans.Count == 0)
            {
                yield break;
            }

            SnapshotSpan spanSS = spans[0];
            if (spanSS.IsEmpty)
            {
                yield break;
            }

            ITextSnapshot snapshot = spanSS.Snapshot;

            VaSettings settings = Host.ManagedService.Settings;

            // All three settings must be on; turning off any one stops all tags from this tagger.
            if (!settings.VaEnabled || !settings.ActiveSyntaxColoring || !settings.ColorSourceWindows)
            {
                yield break;
            }

            spanSS = spans[0];
            snapshot = spanSS.Snapshot;

            int size = snapshot.Length;

            // For example MaxLength 100000 skips a 150000-character snapshot, while MaxLength 0
            // never skips.
            if (MaxLength > 0 && size > MaxLength)
            {
                yield break;
            }



            try
            {
                // The flag is set only after all early exits and is reset in finally, which also
                // runs when the caller stops enumerating early.
                IsTagging = true;

                // Asks the aggregator for the tags other sources produced over the requested
                // spans; these are the input reclassified below.
                var spansPreClassified = TagAggregator.GetTags(spans);

                foreach (var classification in ClassifyTaggedSpans(spansPreClassified, settings, snapshot, cancel))
                {
                    yield return classification;
                }
            }
            finally
            {
                IsTagging = false;
            }
        }


        /// <summary>
        /// Invalidates the whole snapshot, from 0 to its length, so the editor requests tags for
        /// everything again.
        /// </summary>
        protected void RaiseFullTagsChanged(ITextSnapshot snapshot)
        {
            SnapshotSpan span = new SnapshotSpan(snapshot, 0, snapshot.Length);
            RaiseTagsChanged(span);
        }

        /// <summary>
        /// Reads the delegate field once through the null-conditional; with no subscribers nothing
        /// happens.
        /// </summary>
        protected void RaiseTagsChanged(SnapshotSpan inSpan)
        {
            mTagsChanged?.Invoke(this, new SnapshotSpanEventArgs(inSpan));
        }
        #endregion


        #region Class Support

        /***
	    * Converts ICaType (an interface pointer) hierarchy of types to a string hierarchy
	    */
        internal static void AppendClassificationPath(IClassificationType ict, StringBuilder baseTypes)
        {
            // A separator is added only when the builder already holds text, so no leading
            // semicolon appears.
            if (baseTypes.Length > 0)
            {
                baseTypes.Append(';');
            }

            // Appends the type, then each base type depth-first, so a type A based on B, itself
            // based on C, gives "A;B;C"; a base reached through two paths is written twice.
            baseTypes.Append(ict.Classification);

            if (ict.BaseTypes != null)
            {
                foreach (var bt in ict.BaseTypes)
                {
                    AppendClassificationPath(bt, baseTypes);
                }
            }
        }


        /// <summary>
        /// Has an empty body, so the calls to it in GetClassifications leave tags and state
        /// unchanged.
        /// </summary>
        static internal void ApplyColor(VAColors inColor)
        {
        }


        #endregion
    }
}
