/*
 * Reflects over static classes to turn their public const fields and static properties into lists,
 * sets and name/value maps. The nested classes under Props each group the setting keys of one
 * options page. Each key's value is its own identifier through nameof, and each class is tagged
 * with a PageClassAttribute whose title matches a PageNames constant. GetAllByPage walks those
 * nested classes through GetValuesForType, and GetAllAsHashSet merges the results;
 * PageNames.ValidNames is built by the same GetValuesForType. No result is cached, so each call
 * reflects afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VAOpsWinNet
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static class Props
    {
        /// <summary>
        /// IsLiteral selects const fields, which leaves out static readonly ones, and
        /// FlattenHierarchy also takes public static consts of base types. Order follows
        /// reflection, duplicates are kept, and a null type gives an empty list instead of an
        /// exception.
        /// </summary>
        public static List<string> GetValuesForType(Type type)
        {
            if (type == null)
            {
                return new List<string>();
            }

            return type
             .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
             .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
             .Select(fi => fi.GetRawConstantValue()?.ToString())
             .Where(val => val != null)
             .ToList();
        }

        /// <summary>
        /// Maps each const's identifier to its value, e.g. CodeGeneration.FindSimilarLocation to
        /// "FindSimilarLocation". The type is dereferenced with no check, so it must be non-null.
        /// </summary>
        internal static Dictionary<string, string> GetPropertyNameToValueMapForType(Type type)
        {
            Dictionary<string, string> dict = new();

            foreach (var pair in type
             .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
             .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
             .Select(fi => new KeyValuePair<string, string>(fi.Name, fi.GetRawConstantValue()?.ToString())))
            {
                if (pair.Value != null)
                {
                    // Add throws ArgumentException on a repeated key; identifiers declared in one
                    // type are distinct, so this only drops null values.
                    dict.Add(pair.Key, pair.Value);
                }
            }

            return dict;

        }

        /// <summary>
        /// Inverse of the map above, from value to identifier; for the nested Props classes both
        /// sides are the same string because of nameof.
        /// </summary>
        internal static Dictionary<string, string> GetValueToPropertyNameMapForType(Type type)
        {
            Dictionary<string, string> dict = new();

            foreach (var pair in type
             .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
             .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
             .Select(fi => new KeyValuePair<string, string>(fi.Name, fi.GetRawConstantValue()?.ToString())))
            {
                if (pair.Value != null)
                {
                    // Here two consts sharing one value make Add throw ArgumentException, so a
                    // type whose constants repeat a value cannot be inverted.
                    dict.Add(pair.Value, pair.Key);
                }
            }

            return dict;

        }


        /// <summary>
        /// Returns names of public static properties, not fields. For the nested Props classes,
        /// which declare only consts, the list is empty, while typeof(PageNames) gives
        /// ["ValidNames"]. A null type gives an empty list.
        /// </summary>
        public static List<string> GetPropertyNamesOfType(Type type)
        {
            if (type == null)
            {
                return new List<string>();
            }

            return type
             .GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
             .Select(pi => pi.Name)
             .Where(val => val != null)
             .ToList();
        }

        /// <summary>
        /// Iterator method, so nothing runs, including the null check, until the result is
        /// enumerated. Null values are skipped, and every other value is cast to T, throwing
        /// InvalidCastException at the first one that is not a T. E.g. T = HashSet&lt;string&gt;
        /// over typeof(PageNames) yields the ValidNames set.
        /// </summary>
        public static IEnumerable<T> GetStaticPropertiesOfType<T>(Type type)
        {
            if (type == null)
                yield break;

            foreach (var propInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                // The first null is the target, since the properties are static; the second is the
                // index list, since they take no index.
                var val = propInfo.GetValue(null, null);
                if (val != null)
                    yield return (T)val;
            }
        }


        /// <summary>
        /// Lazily yields one pair per nested type of Props: the class's own name, such as
        /// "ColoringAndAttributes", not the page title on its PageClassAttribute ("Coloring"), plus
        /// its const values. Callers that need the title must go through PageNames.GetForType on
        /// the type itself.
        /// </summary>
        public static IEnumerable<Tuple<string, List<string>>> GetAllByPage()
        {
            foreach (var type in typeof(Props)
             .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                yield return Tuple.Create(type.Name, GetValuesForType(type));
            }
        }

        /// <summary>
        /// Flattens every page's keys into one set, so a key declared on two pages appears once.
        /// Because values equal identifiers, membership tests whether a string is any known setting
        /// key.
        /// </summary>
        public static HashSet<string> GetAllAsHashSet()
        {

            HashSet<string> hashSet = new();
            foreach (var t in GetAllByPage())
            {
                hashSet.UnionWith(t.Item2);
            }

            return hashSet;

        }

        /// <summary>
        /// Each constant's value equals its identifier through nameof, so renaming a constant
        /// changes the stored key string itself. The title literal matches
        /// PageNames.CodeGeneration, index 9 in the page order.
        /// </summary>
        [PageClass("Code Generation", PageClassKind.Constants)]
        public static class CodeGeneration
        {
            public const string FindSimilarLocation = nameof(FindSimilarLocation);
            public const string IncludeDefaultParameterValues = nameof(IncludeDefaultParameterValues);
            public const string InsertOpenBraceOnNewLine = nameof(InsertOpenBraceOnNewLine);
            public const string UseOverrideKeyword = nameof(UseOverrideKeyword);
            public const string UseVirtualKeyword = nameof(UseVirtualKeyword);
            public const string AddIncludePath = nameof(AddIncludePath);
            public const string AddIncludeStyle = nameof(AddIncludeStyle);

            public const string LinesBetweenMethods = nameof(LinesBetweenMethods);
        }

        /// <summary>
        /// Class name and page differ: GetAllByPage reports "ColoringAndAttributes", while
        /// GetForType gives "Coloring", index 0. Sixteen keys are grouped here.
        /// </summary>
        [PageClass("Coloring", PageClassKind.Constants)]
        public static class ColoringAndAttributes
        {
            public const string EnhColorListboxes = nameof(EnhColorListboxes);
            public const string EnhColorObjectBrowser = nameof(EnhColorObjectBrowser);
            public const string EnhColorSourceWindows = nameof(EnhColorSourceWindows);
            public const string EnhColorTooltips = nameof(EnhColorTooltips);
            public const string EnhColorViews = nameof(EnhColorViews);
            public const string EnhColorWizardBar = nameof(EnhColorWizardBar);
            public const string EnhSyntaxColoring = nameof(EnhSyntaxColoring);
            public const string LocalSymbolsInBold = nameof(LocalSymbolsInBold);
            public const string StableSymbolsInItalics = nameof(StableSymbolsInItalics);
            public const string ClassesColorFG = nameof(ClassesColorFG);
            public const string EnumMembersColorFG = nameof(EnumMembersColorFG);
            public const string MethodsColorFG = nameof(MethodsColorFG);
            public const string NamespacesColorFG = nameof(NamespacesColorFG);
            public const string PreProcessorsColorFG = nameof(PreProcessorsColorFG);
            public const string VariablesColorFG = nameof(VariablesColorFG);
            public const string SrcFontName = nameof(SrcFontName);
        }



        /// <summary>
        /// The title must stay character-for-character equal to PageNames.CppDirectories, or
        /// ToPageIndex finds no match and falls back to 0 instead of 19.
        /// </summary>
        [PageClass("C/C++ Directories", PageClassKind.Constants)]
        public static class CppDirectories
        {
            /// <summary>
            /// The key string is exactly this identifier, so any edit to the name changes the key
            /// that callers see.
            /// </summary>
            public const string AdditioinalInclude = nameof(AdditioinalInclude);
            public const string GotoDir = nameof(GotoDir);
            public const string Platform = nameof(Platform);
            public const string SysInclude = nameof(SysInclude);
            public const string PlatformsList = nameof(PlatformsList);
        }


        /// <summary>
        /// Debug Assistance page, index 18; it has two keys.
        /// </summary>
        [PageClass("Debug Assistance", PageClassKind.Constants)]
        public static class DebugAssistance
        {
            public const string NativeDebuggerStepFilterCheck = nameof(NativeDebuggerStepFilterCheck);
            public const string StepFilterSameDirAsSolution = nameof(StepFilterSameDirAsSolution);
        }


        /// <summary>
        /// Same title as PageNames.Display, index 3; all seventeen keys, including the four
        /// macro-expansion ones, end up in GetAllAsHashSet.
        /// </summary>
        [PageClass("Display", PageClassKind.Constants)]
        public static class Display
        {
            public const string ContextOnBottom = nameof(ContextOnBottom);
            public const string ContextOnTop = nameof(ContextOnTop);
            public const string DisplayIndicator = nameof(DisplayIndicator);
            public const string DoOldStyleMenu = nameof(DoOldStyleMenu);
            public const string EnableQuickInfoTooltips = nameof(EnableQuickInfoTooltips);
            public const string FormatDoxygenCommentsInTooltips = nameof(FormatDoxygenCommentsInTooltips);
            public const string GiveCommentsPrecedence = nameof(GiveCommentsPrecedence);
            public const string ScopeTooltips = nameof(ScopeTooltips);
            public const string SortByOccurence = nameof(SortByOccurence);
            public const string UseSlashForIncludePaths = nameof(UseSlashForIncludePaths);
            public const string ViewContextFields = nameof(ViewContextFields);
            public const string IndicatorColor = nameof(IndicatorColor);
            public const string IndicatorColumn = nameof(IndicatorColumn);

            public const string EnableEnhancedMacroExpansion = nameof(EnableEnhancedMacroExpansion);
            public const string EnableFormatEnhancedMacroExpansion = nameof(EnableFormatEnhancedMacroExpansion);
            public const string EnableEnhancedMacroExpansionKeepBoth = nameof(EnableEnhancedMacroExpansionKeepBoth);
            public const string EnableEnhancedMacroExpansionUseLastContext = nameof(EnableEnhancedMacroExpansionUseLastContext);
        }


        /// <summary>
        /// Editor page, index 4, with seventeen keys.
        /// </summary>
        [PageClass("Editor", PageClassKind.Constants)]
        public static class Editor
        {
            public const string ConvertDotToArrow = nameof(ConvertDotToArrow);
            public const string DisplayPasteMenu = nameof(DisplayPasteMenu);
            public const string DoubleKeyRepeat = nameof(DoubleKeyRepeat);
            public const string ExtendCommentsOnNewline = nameof(ExtendCommentsOnNewline);
            public const string FormatAfterPaste = nameof(FormatAfterPaste);
            public const string InsertClosingBrace = nameof(InsertClosingBrace);
            public const string InsertSpaceAfterComment = nameof(InsertSpaceAfterComment);
            public const string InsertUnderscoreAfterM = nameof(InsertUnderscoreAfterM);
            public const string RepairCase = nameof(RepairCase);
            public const string SmartConvertDotToArrow = nameof(SmartConvertDotToArrow);
            public const string SurroundSelection = nameof(SurroundSelection);
            public const string SurroundWithSnippetOnChar = nameof(SurroundWithSnippetOnChar);
            public const string BraceMatchStyle = nameof(BraceMatchStyle);
            public const string ClosingBraceSpaces = nameof(ClosingBraceSpaces);
            public const string PasteMenuItems = nameof(PasteMenuItems);
            public const string IfDefSurround = nameof(IfDefSurround);
            public const string SurroundWithKeys = nameof(SurroundWithKeys);

        }

        /// <summary>
        /// Enhanced Listboxes page, index 6, with thirteen keys.
        /// </summary>
        [PageClass("Enhanced Listboxes", PageClassKind.Constants)]
        public static class EnhancedListboxes
        {
            public const string AllowAcronyms = nameof(AllowAcronyms);
            public const string AllowShorthand = nameof(AllowShorthand);
            public const string BoldNonInheritedMembers = nameof(BoldNonInheritedMembers);
            public const string CompleteWithAny = nameof(CompleteWithAny);
            public const string CompleteWithReturn = nameof(CompleteWithReturn);
            public const string CompleteWithTab = nameof(CompleteWithTab);
            public const string DisplayFilteringToolbar = nameof(DisplayFilteringToolbar);
            public const string ListNonInheritedMembersFirst = nameof(ListNonInheritedMembersFirst);
            public const string MembersCompleteWithAny = nameof(MembersCompleteWithAny);
            public const string OpenListBoxesOnTab = nameof(OpenListBoxesOnTab);
            public const string ShrinkMemberListboxes = nameof(ShrinkMemberListboxes);
            public const string UseDefaultIntellisense = nameof(UseDefaultIntellisense);
            public const string ListboxOverwriteBehavior = nameof(ListboxOverwriteBehavior);
        }


        /// <summary>
        /// Class name differs from its title: it is tagged "Floating Elements", index 12, the same
        /// title NormalizePageName produces from "Floating Buttons and Icons".
        /// </summary>
        [PageClass("Floating Elements", PageClassKind.Constants)]
        public static class FloatingButtonsAndIcons
        {
            public const string DisplayRefactoringButton = nameof(DisplayRefactoringButton);
            public const string TomatosInUi = nameof(TomatosInUi);
            public const string WatermarkProps = nameof(WatermarkProps);
        }

        /// <summary>
        /// The title contains an ampersand and must match PageNames.GamesAndGPUs exactly; its
        /// index, 17, is also where "Game Development" lands after normalizing.
        /// </summary>
        [PageClass("Games & GPUs", PageClassKind.Constants)]
        public static class GamesAndGPUs
        {
            public const string AddIncludeUnrealUseQuotation = nameof(AddIncludeUnrealUseQuotation);
            public const string AllowSnippetsInUnrealMarkup = nameof(AllowSnippetsInUnrealMarkup);
            public const string AlwaysDisplayUnrealSymbolsInItalics = nameof(AlwaysDisplayUnrealSymbolsInItalics);
            public const string ColorInsideUnrealMarkup = nameof(ColorInsideUnrealMarkup);
            public const string DisableUeAutoforatOnPaste = nameof(DisableUeAutoforatOnPaste);
            public const string EnableCudaSupport = nameof(EnableCudaSupport);
            public const string EnableShaderSupport = nameof(EnableShaderSupport);
            public const string IndexPlugins = nameof(IndexPlugins);
            public const string ShaderExtensions = nameof(ShaderExtensions);
        }

        /// <summary>
        /// Goto page, index 8, with five keys.
        /// </summary>
        [PageClass("Goto", PageClassKind.Constants)]
        public static class Goto
        {
            public const string GotoProjectFilter = nameof(GotoProjectFilter);
            public const string GotoRelatedOnGotoButton = nameof(GotoRelatedOnGotoButton);
            public const string JumpToImpl = nameof(JumpToImpl);
            public const string OverloadModeGoto = nameof(OverloadModeGoto);
            public const string SelectSymbolOnGoto = nameof(SelectSymbolOnGoto);
        }

        /// <summary>
        /// Tagged "VA Hashtags", index 15, though GetAllByPage lists it under its class name
        /// "Hashtags".
        /// </summary>
        [PageClass("VA Hashtags", PageClassKind.Constants)]
        public static class Hashtags
        {
            public const string AllowHexaHashtags = nameof(AllowHexaHashtags);
            public const string GlobalCommandsInHashtagsToolwindow = nameof(GlobalCommandsInHashtagsToolwindow);
            public const string HashtagsAllowHyphens = nameof(HashtagsAllowHyphens);
            public const string MinLenOfHashtags = nameof(MinLenOfHashtags);
        }


        /// <summary>
        /// Highlighting page, index 1; its fourteen keys mix on/off settings and colour or style
        /// values, all as plain identifier strings.
        /// </summary>
        [PageClass("Highlighting", PageClassKind.Constants)]
        public static class Highlighting
        {
            public const string AutoHighlightRefs = nameof(AutoHighlightRefs);
            public const string HiLiteReferences = nameof(HiLiteReferences);
            public const string HighlightActiveLine = nameof(HighlightActiveLine);
            public const string HighlightBuildOutput = nameof(HighlightBuildOutput);
            public const string HighlightFindResults = nameof(HighlightFindResults);
            public const string HighlightMatchingBraces = nameof(HighlightMatchingBraces);
            public const string HighlightMismatchingBraces = nameof(HighlightMismatchingBraces);
            public const string SimpleWordMatchHighlights = nameof(SimpleWordMatchHighlights);

            public const string HiLiteLeftColor = nameof(HiLiteLeftColor);
            public const string HiLiteRightColor = nameof(HiLiteRightColor);
            public const string MatchingBraceColor = nameof(MatchingBraceColor);
            public const string MismatchingBraceColor = nameof(MismatchingBraceColor);
            public const string CurrentLineBorderStyle = nameof(CurrentLineBorderStyle);
            public const string CurrentLineVisualStyle = nameof(CurrentLineVisualStyle);
        }


        /// <summary>
        /// Logging and Recovery is the last entry of the page order, index 23.
        /// </summary>
        [PageClass("Logging and Recovery", PageClassKind.Constants)]
        public static class LoggingAndRecovery
        {
            public const string EnableAutoRecovery = nameof(EnableAutoRecovery);
            public const string EnableLogging = nameof(EnableLogging);
        }

        /// <summary>
        /// Mouse page, index 13, with three keys.
        /// </summary>
        [PageClass("Mouse", PageClassKind.Constants)]
        public static class Mouse
        {
            public const string MenuInMargin = nameof(MenuInMargin);

            public const string ClickAction = nameof(ClickAction);
            public const string WheelAction = nameof(WheelAction);
        }

        /// <summary>
        /// Performance page, index 20, with five keys.
        /// </summary>
        [PageClass("Performance", PageClassKind.Constants)]
        public static class Performance
        {
            public const string EnableRemoteDesktopOptimization = nameof(EnableRemoteDesktopOptimization);
            public const string MultithreadedParsing = nameof(MultithreadedParsing);
            public const string ParseAllFiles = nameof(ParseAllFiles);
            public const string RespectVsCodeExcludedFiles = nameof(RespectVsCodeExcludedFiles);
            public const string WatchFilesExternally = nameof(WatchFilesExternally);
        }


        /// <summary>
        /// Tagged "Projects and Files", index 16, not the separate PageNames.Projects title, which
        /// has no slot in the page order.
        /// </summary>
        [PageClass("Projects and Files", PageClassKind.Constants)]
        public static class ProjectsAndFiles
        {
            public const string EnumerateVsLangReferences = nameof(EnumerateVsLangReferences);
            public const string ParseDirFilesWhenSolutionEmpty = nameof(ParseDirFilesWhenSolutionEmpty);
            public const string ParseDirFilesWhenSolutionNotEmpty = nameof(ParseDirFilesWhenSolutionNotEmpty);
            public const string ParseFilesWithoutExtensions = nameof(ParseFilesWithoutExtensions);
            public const string ProjectNodesInReferences = nameof(ProjectNodesInReferences);
            public const string ProjectNodesInRename = nameof(ProjectNodesInRename);
            public const string ExtensionsToIgnore = nameof(ExtensionsToIgnore);

        }


        /// <summary>
        /// Smart Select page, index 5; each key repeats the page prefix in its identifier and
        /// therefore in its value.
        /// </summary>
        [PageClass("Smart Select", PageClassKind.Constants)]
        public static class SmartSelect
        {
            public const string SmartSelectEnableGranularStart = nameof(SmartSelectEnableGranularStart);
            public const string SmartSelectEnableWordStart = nameof(SmartSelectEnableWordStart);
            public const string SmartSelectSplitWordByCase = nameof(SmartSelectSplitWordByCase);
            public const string SmartSelectSplitWordByUnderscore = nameof(SmartSelectSplitWordByUnderscore);
        }



        /// <summary>
        /// Startup page, index 21, with three keys.
        /// </summary>
        [PageClass("Startup", PageClassKind.Constants)]
        public static class Startup
        {
            public const string CheckForNewBetaVersion = nameof(CheckForNewBetaVersion);
            public const string CheckForNewVersion = nameof(CheckForNewVersion);
            public const string RecommendAfterExpires = nameof(RecommendAfterExpires);
        }




        /// <summary>
        /// Class SuggestionLists is tagged "Suggestions", index 7, so its class name and title
        /// differ as with ColoringAndAttributes.
        /// </summary>
        [PageClass("Suggestions", PageClassKind.Constants)]
        public static class SuggestionLists
        {
            public const string DisplayXSuggestions = nameof(DisplayXSuggestions);

            public const string EnableVaListboxesOnlyInC = nameof(EnableVaListboxesOnlyInC);
            public const string EnableVaListboxes = nameof(EnableVaListboxes);
            public const string IncludeAutotext = nameof(IncludeAutotext);
            public const string IncludeRefactoringInListboxes = nameof(IncludeRefactoringInListboxes);
            public const string IncludeSmartSuggestions = nameof(IncludeSmartSuggestions);
            public const string SuggestBits = nameof(SuggestBits);
            public const string UseVASuggestionsInManagedCode = nameof(UseVASuggestionsInManagedCode);
        }


        /// <summary>
        /// Underlining page, index 2, with four keys.
        /// </summary>
        [PageClass("Underlining", PageClassKind.Constants)]
        public static class Underlining
        {
            public const string UnderlineErrors = nameof(UnderlineErrors);
            public const string UnderlineMistypedSymbols = nameof(UnderlineMistypedSymbols);
            public const string MistypedSymbolsColor = nameof(MistypedSymbolsColor);
            public const string UnderlineErrorColor = nameof(UnderlineErrorColor);
        }


        /// <summary>
        /// VA Intelligence page, index 11, with two keys.
        /// </summary>
        [PageClass("VA Intelligence", PageClassKind.Constants)]
        public static class VAIntelligence
        {
            public const string EnableExplainWithAI = nameof(EnableExplainWithAI);
            public const string AIModelSelection = nameof(AIModelSelection);
        }

    }
}
