/*
 * Maps per-symbol color information from the Visual Assist managed service onto Visual Studio
 * classification types. VaClassifierBase.ClassifyText splits a line into identifier runs and hands
 * each one to ClassifyToken. ClassifyToken builds a VAMEF_ColorAttribute from the service's flags
 * and passes it to a callback supplied by the caller. ThemedVaClassifier supplies that callback
 * through SpanEmitter, which clips the token to the line and adds bold, italic and color spans;
 * GetClassificationType picks the color span from the color id, the context and a cached theme
 * that UpdateTheme refreshes at most every five seconds. VaClassifierProvider hands out one
 * classifier per buffer by content type, and the exported formats make a set of hidden
 * classification type names render bold.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Text;
using System.Collections;

namespace DradaVia.VisualAssist.Classification
{
    #region Classification type definition export

#pragma warning disable 169

    #region Format definition for bold members

    /// <summary>
    /// Each of these seventeen exports attaches bold styling to one hidden classification type name
    /// and orders itself after the Default Priority format. They differ only in their type and
    /// format names.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy1")]
    [Name("vax_format_dummy1")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat1 : ClassificationFormatDefinition
    {
        internal VaBoldFormat1()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy2")]
    [Name("vax_format_dummy2")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat2 : ClassificationFormatDefinition
    {
        internal VaBoldFormat2()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy3")]
    [Name("vax_format_dummy3")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat3 : ClassificationFormatDefinition
    {
        internal VaBoldFormat3()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy4")]
    [Name("vax_format_dummy4")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat4 : ClassificationFormatDefinition
    {
        internal VaBoldFormat4()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy5")]
    [Name("vax_format_dummy5")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat5 : ClassificationFormatDefinition
    {
        internal VaBoldFormat5()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy6")]
    [Name("vax_format_dummy6")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat6 : ClassificationFormatDefinition
    {
        internal VaBoldFormat6()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy7")]
    [Name("vax_format_dummy7")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat7 : ClassificationFormatDefinition
    {
        internal VaBoldFormat7()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy8")]
    [Name("vax_format_dummy8")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat8 : ClassificationFormatDefinition
    {
        internal VaBoldFormat8()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy9")]
    [Name("vax_format_dummy9")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat9 : ClassificationFormatDefinition
    {
        internal VaBoldFormat9()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy10")]
    [Name("vax_format_dummy10")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat10 : ClassificationFormatDefinition
    {
        internal VaBoldFormat10()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy11")]
    [Name("vax_format_dummy11")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat11 : ClassificationFormatDefinition
    {
        internal VaBoldFormat11()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy12")]
    [Name("vax_format_dummy12")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat12 : ClassificationFormatDefinition
    {
        internal VaBoldFormat12()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy13")]
    [Name("vax_format_dummy13")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat13 : ClassificationFormatDefinition
    {
        internal VaBoldFormat13()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy14")]
    [Name("vax_format_dummy14")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat14 : ClassificationFormatDefinition
    {
        internal VaBoldFormat14()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy15")]
    [Name("vax_format_dummy15")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat15 : ClassificationFormatDefinition
    {
        internal VaBoldFormat15()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy16")]
    [Name("vax_format_dummy16")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat16 : ClassificationFormatDefinition
    {
        internal VaBoldFormat16()
        {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationTypeAttribute(ClassificationTypeNames = "vax_dummy17")]
    [Name("vax_format_dummy17")]
    [UserVisible(false)]
    [Order(After = "Default Priority")]
    internal sealed class VaBoldFormat17 : ClassificationFormatDefinition
    {
        internal VaBoldFormat17()
        {
            this.IsBold = true;
        }
    }

    #endregion

#pragma warning restore 169

    #endregion

    /// <summary>
    /// Color attribut class.
    /// </summary>
    public struct VAMEF_ColorAttribute
    {
        private enum ColorStyleFlags
        {
            /// <summary>
            /// Bit values of the style flags packed above the color id in colorFlags; Italic tests
            /// 65536 and Bold tests 131072.
            /// </summary>
            Italic2 = 65536,
            Bold2 = 131072
        }

        /// <summary>
        /// Raw value returned by GetSymbolColor, or 0 when the position lies past the line end; all
        /// three properties read it. Example: 131072 | 5 gives ColorID 5, Bold true and Italic
        /// false.
        /// </summary>
        private int colorFlags;

        public VAColors ColorID
        {
            get
            {
                // Keeps only the low five bits, so the id always falls in 0..31 whatever style
                // bits are set.
                return (VAColors)(31 & colorFlags);
            }
        }
        public bool Bold
        {
            get
            {
                return (0 < (131072 & colorFlags));
            }
        }
        public bool Italic
        {
            get
            {
                return (0 < (65536 & colorFlags));
            }
        }

        /// <summary>
        /// Queries the service only when position indexes a character of lineText. A position at or
        /// past the end leaves the flags at 0, so ColorID is 0 and neither style bit is set.
        /// </summary>
        internal VAMEF_ColorAttribute(Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer textBuffer, string lineText, int position, int options, int context)
        {
            if (lineText.Length <= position)
            {
                this.colorFlags = 0;
            }
            else
            {
                this.colorFlags = VaManagedService.Get().GetSymbolColor(textBuffer, lineText, position, options, context);
            }
        }
        /// <summary>
        /// Returns the classification type for this token, or null for an unlisted color id or for
        /// a plain color in the editor. Plain colors (keyword through comment) keep
        /// context_underline true, and symbol colors clear it; in tooltip-like contexts a cleared
        /// flag appends a theme suffix. Example: C_Var in QuickInfo with vs11Dark yields
        /// vax_type_var_tt_11d; C_Keyword in QuickInfo with vs11Light keeps the flag and yields
        /// keyword; C_Keyword in Editor yields null.
        /// </summary>
        internal IClassificationType GetClassificationType(IClassificationTypeRegistryService registry, ClassificationContext context, VsVerTheme theme)
        {
            string text = "";
            bool context_underline = true;
            VAColors ColorID = this.ColorID;
            switch (ColorID)
            {
                case VAColors.C_Keyword:
                    text = "keyword";
                    break;
                case VAColors.C_Number:
                    text = "number";
                    break;
                case VAColors.C_Operator:
                    text = "operator";
                    break;
                case VAColors.C_String:
                    text = "string";
                    break;
                case VAColors.C_Text:
                    text = "text";
                    break;
                case VAColors.C_Comment:
                    text = "comment";
                    break;
                case VAColors.C_Var:
                    context_underline = false;
                    text = "vax_type_var";
                    break;
                case VAColors.C_Type:
                    context_underline = false;
                    text = "vax_type_class";
                    break;
                case VAColors.C_Function:
                    context_underline = false;
                    text = "vax_type_method";
                    break;
                case VAColors.C_Macro:
                    context_underline = false;
                    text = "vax_type_macro";
                    break;
                case VAColors.C_EnumMember:
                    context_underline = false;
                    text = "vax_type_enum_member";
                    break;
                case VAColors.C_Namespace:
                    context_underline = false;
                    text = "vax_type_namespace";
                    break;
                default:
                    return null;
            }
            // Plain colors inside the editor produce no type at all. Under the dark theme, plain
            // colors in tooltip-like contexts switch to the suffixed variant as symbol colors do;
            // under other themes they keep the base name.
            if (context_underline)
            {
                switch (context)
                {
                    case ClassificationContext.Editor:
                        return null;
                    case ClassificationContext.ParamInfo:
                    case ClassificationContext.QuickInfo:
                    case ClassificationContext.FindResults:
                        if (VsVerTheme.vs11Dark == theme)
                            context_underline = false;
                        break;
                }
            }
            // Every listed case sets a non-empty name, so this guard only takes effect for a case
            // that sets none.
            if (text.Length < 1)
            {
                return null;
            }
            // Only ParamInfo, QuickInfo and FindResults get suffixed names. Any other context uses
            // the base name, and Editor reaches this point only with symbol colors.
            switch (context)
            {
                case ClassificationContext.ParamInfo:
                case ClassificationContext.QuickInfo:
                case ClassificationContext.FindResults:
                    if (!context_underline)
                    {
                        // vs11Light and vs11Blue share the _tt_11l variant, while vs10 and any
                        // other theme fall through to _tt.
                        switch (theme)
                        {
                            case VsVerTheme.vs11Light:
                            case VsVerTheme.vs11Blue:
                                text += "_tt_11l";
                                break;
                            case VsVerTheme.vs11Dark:
                                text += "_tt_11d";
                                break;
                            default:
                                text += "_tt";
                                break;
                        }
                    }
                    break;
            }
            return registry.GetClassificationType(text);
        }
    }

    /// <summary>
    /// Classifier base implementation.
    /// </summary>
    /// <typeparam name="CSPAN">The span classification type.</typeparam>
    public abstract class VaClassifierBase<CSPAN>
    {
        /// <summary>
        /// Hook that ClassifyText calls before classifying in a tooltip-like context. The base does
        /// nothing; ThemedVaClassifier overrides it to refresh its cached theme.
        /// </summary>
        protected virtual void UpdateTheme() { }

        /// <summary>
        /// Accepts only ASCII letters, digits and underscore, so any other character, including
        /// non-ASCII letters, ends a token.
        /// </summary>
        protected static Boolean IsCSym(Char c)
        {
            return 'A' <= c && c <= 'Z' || 'a' <= c && c <= 'z' || '0' <= c && c <= '9' || '_' == c;
        }

        /// <summary>
        /// Walks [startIdx, stopIdx) after clamping it to the line and splits it into maximal
        /// identifier runs, each passed to ClassifyToken. Other characters are skipped one at a
        /// time, or, with include_unclassified, grouped into runs and passed to the callback with a
        /// null color. Example: "a+bc" over 0..4 yields tokens [0,1) and [2,4); with
        /// include_unclassified the run [1,2) is reported too. Spans are offsets within lineText.
        /// </summary>
        protected void ClassifyText(IList<CSPAN> vaClassifications, String lineText, Int32 startIdx, Int32 stopIdx, ClassificationContext context, Action<IList<CSPAN>, VAMEF_ColorAttribute?, Span, ClassificationContext> finalize_classify_token, Boolean include_unclassified = false, Int32 max_length = 0)
        {
            // Update theme before parameter info, quick info and find results
            if (ClassificationContext.ParamInfo == context || ClassificationContext.QuickInfo == context || ClassificationContext.FindResults == context)
                UpdateTheme();

            // Clamping lets callers pass a range wider than the line; if startIdx ends at or past
            // stopIdx, nothing is classified.
            if (startIdx < 0)
                startIdx = 0;
            if (stopIdx > lineText.Length)
                stopIdx = lineText.Length;

            Int32 current = startIdx;
            while (current < stopIdx)
            {
                if (IsCSym(lineText[current]))
                {
                    // trimIdx ends one past the last identifier character, so Span.FromBounds
                    // covers the whole word, and moving current there keeps tokens from
                    // overlapping.
                    Int32 trimIdx = current + 1;
                    while (trimIdx < stopIdx && IsCSym(lineText[trimIdx]))
                        ++trimIdx;

                    ClassifyToken(vaClassifications, lineText, Span.FromBounds(current, trimIdx), context, finalize_classify_token, max_length);
                    current = trimIdx;
                }
                else if (include_unclassified)
                {
                    // Groups the whole run of separators into one span so the callback is called
                    // once per run rather than once per character.
                    Int32 trimIdx = current + 1;
                    while (trimIdx < stopIdx && !IsCSym(lineText[trimIdx]))
                        ++trimIdx;
                    finalize_classify_token(vaClassifications, null, Span.FromBounds(current, trimIdx), context);
                    current = trimIdx;
                }
                else
                    ++current;
            }
        }

        /// <summary>
        /// Builds the color at the token's start and forwards it with the span to the callback.
        /// Outside the editor, a token starting past max_length (default 1024 + 16 + 8 = 1048) is
        /// dropped without calling the callback; in the editor every token is classified. Example:
        /// a token at offset 1100 in QuickInfo with max_length 0 is skipped.
        /// </summary>
        protected void ClassifyToken(IList<CSPAN> vaClassifications, String lineText, Span tokenSpan, ClassificationContext context, Action<IList<CSPAN>, VAMEF_ColorAttribute?, Span, ClassificationContext> finalize_classify_token, Int32 max_length)
        {
            Int32 start_pos = tokenSpan.Start;
            const Int32 def_max_length = 1024 + 16 + 8;
            if (max_length <= 0) max_length = def_max_length; // Default
            if (start_pos > max_length // Too long to classify outside the editor
                && ClassificationContext.Editor != context)
                return;

            // No text buffer and options 0 are passed; the service receives the whole line, the
            // token's start and the context as an integer.
            VAMEF_ColorAttribute color = new VAMEF_ColorAttribute(null, lineText, start_pos, 0, (Int32)context);
            finalize_classify_token(vaClassifications, color, tokenSpan, context);
        }

        protected VaClassifierBase() { }
    }

    /// <summary>
    /// Adapts VaClassifierBase to the editor's IClassifier. Derived classes implement
    /// GetClassificationSpans and call ClassifySpan, which routes every token through SpanEmitter
    /// into ClassificationSpan results, using types resolved once in the constructor.
    /// </summary>
    internal abstract class ThemedVaClassifier : VaClassifierBase<ClassificationSpan>, IClassifier
    {
        /// <summary>
        /// Kept so that SpanEmitter can resolve the per-token type names produced by
        /// GetClassificationType.
        /// </summary>
        protected IClassificationTypeRegistryService TypeRegistry;

        protected IClassificationType BoldType;

        /// <summary>
        /// Added over any token whose color has the italic bit set; BoldType plays the same role
        /// for the bold bit.
        /// </summary>
        private IClassificationType italicType;

        /// <summary>
        /// Resolved by name in the constructor alongside the other italic variants, one per font
        /// family and weight.
        /// </summary>
        private IClassificationType italicCascadiaMonoType;

        private IClassificationType italicCascadiaMonoExtraLightType;

        private IClassificationType italicCascadiaMonoLightType;

        private IClassificationType italicCascadiaMonoSemiBoldType;

        private IClassificationType italicCascadiaMonoSemiLightType;

        private IClassificationType italicCascadiaCodeType;

        private IClassificationType italicCascadiaCodeExtraLightType;

        private IClassificationType italicCascadiaCodeLightType;

        private IClassificationType italicCascadiaCodeSemiBoldType;

        private IClassificationType italicCascadiaCodeSemiLightType;

        private IClassificationType italicCascadiaMonoPlType;

        private IClassificationType italicCascadiaMonoPlExtraLightType;

        private IClassificationType italicCascadiaMonoPlLightType;

        private IClassificationType italicCascadiaMonoPlSemiBoldType;

        private IClassificationType italicCascadiaMonoPlSemiLightType;

        private IClassificationType italicCascadiaCodePlType;

        private IClassificationType italicCascadiaCodePlExtraLightType;

        private IClassificationType italicCascadiaCodePlLightType;

        private IClassificationType italicCascadiaCodePlSemiBoldType;

        private IClassificationType italicCascadiaCodePlSemiLightType;

        /// <summary>
        /// Resolved in the constructor and exposed to derived classifiers.
        /// </summary>
        protected IClassificationType TransparentType;

        /// <summary>
        /// Cached theme that SpanEmitter passes to GetClassificationType; UpdateTheme refreshes it.
        /// </summary>
        protected VsVerTheme Theme;

        /// <summary>
        /// Environment.TickCount at the last refresh; 0 means never refreshed and forces the next
        /// UpdateTheme call to run.
        /// </summary>
        private Int32 lastThemeUpdateTick;

        public abstract IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan);

        /// <summary>
        /// Every classification type is looked up once here. UpdateTheme runs last so that Theme
        /// has a value before the first classification.
        /// </summary>
        internal ThemedVaClassifier(IClassificationTypeRegistryService registry)
        {
            this.lastThemeUpdateTick = 0;
            this.TypeRegistry = registry;
            this.BoldType = registry.GetClassificationType("vax_type_bold");
            this.italicType = registry.GetClassificationType("vax_type_italic");
            this.italicCascadiaMonoType = registry.GetClassificationType("vax_type_italic_cascadia_mono");
            this.italicCascadiaMonoExtraLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_extralight");
            this.italicCascadiaMonoLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_light");
            this.italicCascadiaMonoSemiBoldType = registry.GetClassificationType("vax_type_italic_cascadia_mono_semibold");
            this.italicCascadiaMonoSemiLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_semilight");
            this.italicCascadiaCodeType = registry.GetClassificationType("vax_type_italic_cascadia_code");
            this.italicCascadiaCodeExtraLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_extralight");
            this.italicCascadiaCodeLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_light");
            this.italicCascadiaCodeSemiBoldType = registry.GetClassificationType("vax_type_italic_cascadia_code_semibold");
            this.italicCascadiaCodeSemiLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_semilight");
            this.italicCascadiaMonoPlType = registry.GetClassificationType("vax_type_italic_cascadia_mono_pl");
            this.italicCascadiaMonoPlExtraLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_pl_extralight");
            this.italicCascadiaMonoPlLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_pl_light");
            this.italicCascadiaMonoPlSemiBoldType = registry.GetClassificationType("vax_type_italic_cascadia_mono_pl_semibold");
            this.italicCascadiaMonoPlSemiLightType = registry.GetClassificationType("vax_type_italic_cascadia_mono_pl_semilight");
            this.italicCascadiaCodePlType = registry.GetClassificationType("vax_type_italic_cascadia_code_pl");
            this.italicCascadiaCodePlExtraLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_pl_extralight");
            this.italicCascadiaCodePlLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_pl_light");
            this.italicCascadiaCodePlSemiBoldType = registry.GetClassificationType("vax_type_italic_cascadia_code_pl_semibold");
            this.italicCascadiaCodePlSemiLightType = registry.GetClassificationType("vax_type_italic_cascadia_code_pl_semilight");
            this.TransparentType = registry.GetClassificationType("vax_type_transparent");
            this.UpdateTheme();
        }

        /// <summary>
        /// Re-reads the theme at most once per 5000 ms. IDE versions below 11 always map to vs10;
        /// otherwise IdeTheme state 3 is dark, 2 is blue and any other value is light.
        /// </summary>
        protected override void UpdateTheme()
        {
            Int32 TickCount = Environment.TickCount;
            // Compares by absolute difference. Example: last update at 10000 and now 12000 gives
            // 2000, so the cached theme stays; at 16000 it is refreshed and the tick is stored.
            if (0 != this.lastThemeUpdateTick && Math.Abs(TickCount - this.lastThemeUpdateTick) < 5000) return;
            this.lastThemeUpdateTick = TickCount;
            Int32 IdeVersion = VaManagedService.Get().Settings.IdeVersion;
            if (11 > IdeVersion)
            {
                this.Theme = VsVerTheme.vs10;
            }
            else
            {
                UInt32 ui = VaManagedService.Get().GetDwordState("IdeTheme");
                if (3 == ui)
                {
                    this.Theme = VsVerTheme.vs11Dark;
                }
                else
                {
                    if (2 == ui)
                    {
                        this.Theme = VsVerTheme.vs11Blue;
                    }
                    else
                    {
                        this.Theme = VsVerTheme.vs11Light;
                    }
                }
            }
        }

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <summary>
        /// Classifies the text of lineSpan between startIdx and stopIdx, which are offsets into
        /// that text. include_unclassified is passed as false, so separators produce no spans.
        /// isRelative makes the emitter shift the offsets by the line's start; without it they are
        /// used as absolute snapshot positions.
        /// </summary>
        protected void ClassifySpan(IList<ClassificationSpan> classifications, SnapshotSpan lineSpan, Int32 startIdx, Int32 stopIdx, ClassificationContext context, Boolean isRelative = false, Int32 maxLength = 0)
        {
            ThemedVaClassifier.SpanEmitter emitter = new ThemedVaClassifier.SpanEmitter();
            emitter.IsRelative = isRelative;
            emitter.LineSpan = lineSpan;
            emitter.Owner = this;
            this.ClassifyText(classifications, emitter.LineSpan.GetText(), startIdx, stopIdx, context, new Action<IList<ClassificationSpan>, VAMEF_ColorAttribute?, Span, ClassificationContext>(emitter.AddClassifications), false, maxLength);
        }

        /// <summary>
        /// Carries the line and its owner into the callback that ClassifyText calls for each token,
        /// which gives it the owner's private italic type and cached theme.
        /// </summary>
        private sealed class SpanEmitter
        {
            public Boolean IsRelative;

            public SnapshotSpan LineSpan;

            public ThemedVaClassifier Owner;

            internal void AddClassifications(IList<ClassificationSpan> classifications, VAMEF_ColorAttribute? color, Span span, ClassificationContext context)
            {
                // Example: a line starting at position 200 and a token at offsets 3..7 becomes
                // snapshot span 203..207.
                if (this.IsRelative)
                    span = new Span(this.LineSpan.Start.Position + span.Start, span.Length);

                // Clipping to the line drops any part outside it, and a span with no overlap adds
                // nothing.
                var line_intersection = this.LineSpan.Intersection(span);
                if (!line_intersection.HasValue)
                    return;

                // A token can receive up to three overlapping spans: bold, italic and the color
                // type. A null color, as for unclassified text, adds none.
                if (color.HasValue && color.Value.Bold)
                    classifications.Add(new ClassificationSpan(line_intersection.Value, this.Owner.BoldType));
                if (color.HasValue && color.Value.Italic)
                    classifications.Add(new ClassificationSpan(line_intersection.Value, this.Owner.italicType));
                IClassificationType item = color.HasValue ? color.Value.GetClassificationType(this.Owner.TypeRegistry, context, this.Owner.Theme) : null;
                if (item != null)
                    classifications.Add(new ClassificationSpan(line_intersection.Value, item));
            }
        }

        /// <summary>
        /// Reports the whole snapshot as changed, so listeners must re-query every line.
        /// </summary>
        protected void RaiseClassificationChanged(ITextSnapshot snapshot)
        {
            SnapshotSpan span = new SnapshotSpan(snapshot, 0, snapshot.Length);
            EventHandler<ClassificationChangedEventArgs> handler = this.ClassificationChanged;
            if (handler != null)
            {
                handler(this, new ClassificationChangedEventArgs(span));
            }
        }
    }

    /// <summary>
    /// Classifier provider for find results, build output, quick info and signature help buffers.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("text")]
    internal sealed class VaClassifierProvider : IClassifierProvider
    {
        /// <summary>
        /// Filled by MEF composition; GetClassifier returns null while it is unset.
        /// </summary>
        [Import]
        internal IClassificationTypeRegistryService RegistryService;
        /// <summary>
        /// Chooses a classifier by exact content type name, then falls back to types derived from
        /// sighelp. GetOrCreateSingletonProperty keeps one instance per buffer for each classifier
        /// type, so repeated calls for the same buffer return the same object. Unmatched buffers
        /// get null.
        /// </summary>
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            if (RegistryService == null)
                return null;

            if (buffer == null || buffer.ContentType.TypeName == null)
                return null;

            switch (buffer.ContentType.TypeName)
            {
                case "FindResults":
                    return (FindResultsClassifier)buffer.Properties.GetOrCreateSingletonProperty(() => new FindResultsClassifier(RegistryService));
                case "BuildOutput":
                case "BuildOrderOutput":
                    return (BuildOutputClassifier)buffer.Properties.GetOrCreateSingletonProperty(() => new BuildOutputClassifier(RegistryService));
                // quickinfo and AvrGCC share a ToolTipClassifier created with false, while sighelp
                // buffers get one created with true.
                case "quickinfo":
                case "AvrGCC":
                    return (ToolTipClassifier)buffer.Properties.GetOrCreateSingletonProperty(() => new ToolTipClassifier(RegistryService, false));
                default:
                    // IsOfType also matches content types that inherit from sighelp, which the
                    // exact switch labels above cannot match.
                    if (buffer.ContentType.IsOfType("sighelp"))
                        return (ToolTipClassifier)buffer.Properties.GetOrCreateSingletonProperty(() => new ToolTipClassifier(RegistryService, true));
                    break;
            }
            return null;
        }
    }
}
