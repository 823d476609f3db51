/*
 * Defines how the editor draws each VA classification. Each sealed class is exported through MEF
 * as an EditorFormatDefinition, and its ClassificationType attribute ties it to one classification
 * name. Its constructor sets the display name and the colors or weight that the editor applies to
 * spans carrying that name. The classes share no state and never call one another: the editor's
 * composition finds them by their export attributes and builds each one. Order attributes rank
 * every format against named formats, so that overlapping classifications on one span resolve the
 * same way every time. Only the custom build output format reads anything at run time.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

// <summary>
// All text classification types defined here (This file contains a large number of different classes)
// </summary>

namespace DradaVia.VisualAssist.Classification
{
    // Tooltips
    #region Type

    /// <summary>
    /// Method color (tooltip).
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt")]
    [Name("VA Method (tooltip)")]
    [UserVisible(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Order(Before = Priority.Default)]
#pragma warning restore CS0618 // Type or member is obsolete
    internal sealed class MethodTooltipFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// The editor's composition runs this constructor when it builds the exported part. The
        /// class has no other members, so everything this format contributes is set here.
        /// </summary>
        internal MethodTooltipFormat()
        {
            // DisplayName is only the shown label, while the Name attribute is the key the format
            // map uses, so renaming one does not rename the other. UserVisible is false, which
            // keeps this format out of the Fonts and Colors list, so users cannot restyle it
            // there.
            DisplayName = "VA Method (tooltip)";
            // Only the foreground is set. Background, weight and other properties are left to
            // whichever lower-ranked formats apply to the same span.
            ForegroundColor = Color.FromRgb(136, 0, 0);
        }
    }


    /// <summary>
    /// Method Colored 11 light.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt_11l")]
    [Name("VA Method (tooltip 11l)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class MethodTooltip11lFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// This is a separate classification name, so spans can be tagged for the 11l set on their
        /// own. The variant classes share no code, so a color change must be made in each class
        /// that should change.
        /// </summary>
        internal MethodTooltip11lFormat()
        {
            DisplayName = "VA Method (tooltip 11l)";
            // This is the same RGB as MethodTooltipFormat, so 11l and plain method tooltips render
            // alike until one of them is edited.
            ForegroundColor = Color.FromRgb(136, 0, 0);
        }
    }


    /// <summary>
    /// Method Colored 11 dark.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt_11d")]
    [Name("VA Method (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class MethodTooltip11dFormat : ClassificationFormatDefinition
    {
        internal MethodTooltip11dFormat()
        {
            DisplayName = "VA Method (tooltip 11d)";
            // This is the only method tooltip color that differs from the other two, and changing
            // it affects only spans tagged vax_type_method_tt_11d.
            ForegroundColor = Color.FromRgb(255, 128, 0);
        }
    }

    #endregion

    //
    // #class_color
    //
    #region Class

    /// <summary>
    /// Class color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_class")]
    [Name("VA Class")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]
    internal sealed class ClassFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Unlike the tooltip formats, this one is UserVisible, so its DisplayName is listed in
        /// Fonts and Colors and a color the user picks there replaces the default set below.
        /// </summary>
        internal ClassFormat()
        {
            DisplayName = "VA Class";
            // This is the same RGB as NamespaceFormat, so classes and namespaces look alike in the
            // editor unless the user changes one of them.
            ForegroundColor = Color.FromRgb(0, 0, 255);
        }
    }


    /// <summary>
    /// Class color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt")]
    [Name("VA Class (tooltip)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class ClassTooltipFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Tooltip formats use Priority.Default ordering instead of the named slot that the
        /// user-visible type formats use.
        /// </summary>
        internal ClassTooltipFormat()
        {
            DisplayName = "VA Class (tooltip)";
            // This matches ClassFormat, so plain tooltips show classes in the editor's default
            // class color.
            ForegroundColor = Color.FromRgb(0, 0, 255);
        }
    }


    /// <summary>
    /// Colored VA Class light 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt_11l")]
    [Name("VA Class (tooltip 11l)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class ClassTooltip11lFormat : ClassificationFormatDefinition
    {
        internal ClassTooltip11lFormat()
        {
            DisplayName = "VA Class (tooltip 11l)";
            // This is the same RGB as NamespaceTooltip11lFormat.
            ForegroundColor = Color.FromRgb(33, 111, 133);
        }
    }


    /// <summary>
    /// Colored VA Class dark 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt_11d")]
    [Name("VA Class (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class ClassTooltip11dFormat : ClassificationFormatDefinition
    {
        internal ClassTooltip11dFormat()
        {
            DisplayName = "VA Class (tooltip 11d)";
            // This differs from NamespaceTooltip11dFormat, so classes and namespaces get distinct
            // colors only in the 11d set. In the editor, plain tooltip and 11l sets the two share
            // a color.
            ForegroundColor = Color.FromRgb(255, 215, 0);
        }
    }


    #endregion

    //
    // #macro_color
    //
    #region Macro

    /// <summary>
    /// Macro color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro")]
    [Name("VA Macro")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]
    internal sealed class MacroFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// The Order attribute puts this after Formal Language Priority and before
        /// MarkerPlaceholder, the same slot as the other user-visible VA type colors. This ranks it
        /// above the formats ordered before that point when both classify one span.
        /// </summary>
        internal MacroFormat()
        {
            DisplayName = "VA Macro";
            // The editor and plain tooltip macro formats share this RGB.
            ForegroundColor = Color.FromRgb(160, 0, 160);
        }
    }


    /// <summary>
    /// Macro color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt")]
    [Name("VA Macro (tooltip)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class MacroTooltipFormat : ClassificationFormatDefinition
    {
        internal MacroTooltipFormat()
        {
            DisplayName = "VA Macro (tooltip)";
            ForegroundColor = Color.FromRgb(160, 0, 160);
        }
    }


    /// <summary>
    /// Colored VA Macro light 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt_11l")]
    [Name("VA Macro (tooltip 11l)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class MacroTooltip11lFormat : ClassificationFormatDefinition
    {
        internal MacroTooltip11lFormat()
        {
            DisplayName = "VA Macro (tooltip 11l)";
            // This is the 11l macro color, which differs from both the editor color and the 11d
            // color.
            ForegroundColor = Color.FromRgb(111, 0, 138);
        }
    }


    /// <summary>
    /// Colored VA Macro Dark 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt_11d")]
    [Name("VA Macro (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class MacroTooltip11dFormat : ClassificationFormatDefinition
    {
        internal MacroTooltip11dFormat()
        {
            DisplayName = "VA Macro (tooltip 11d)";
            // This is the 11d macro color, which is only used for spans tagged
            // vax_type_macro_tt_11d.
            ForegroundColor = Color.FromRgb(189, 99, 197);
        }
    }


    #endregion

    //
    // #enummember_color
    //
    #region EnumMember

    /// <summary>
    /// Enum Member color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member")]
    [Name("VA Enum Member")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]
    internal sealed class EnumMemberFormat : ClassificationFormatDefinition
    {
        internal EnumMemberFormat()
        {
            DisplayName = "VA Enum Member";
            // The editor, tooltip and tooltip 11l enum member formats all use this RGB, and only
            // the 11d variant differs.
            ForegroundColor = Color.FromRgb(47, 79, 79);
        }
    }


    /// <summary>
    /// Enum Member color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt")]
    [Name("VA Enum Member (tooltip)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class EnumMemberTooltipFormat : ClassificationFormatDefinition
    {
        internal EnumMemberTooltipFormat()
        {
            DisplayName = "VA Enum Member (tooltip)";
            // This is kept identical to EnumMemberFormat, so a change to the editor default does
            // not carry over here.
            ForegroundColor = Color.FromRgb(47, 79, 79);
        }
    }


    /// <summary>
    /// Colored Enum Member light 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt_11l")]
    [Name("VA Enum Member (tooltip 11l)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class EnumMemberTooltip11lFormat : ClassificationFormatDefinition
    {
        internal EnumMemberTooltip11lFormat()
        {
            DisplayName = "VA Enum Member (tooltip 11l)";
            ForegroundColor = Color.FromRgb(47, 79, 79);
        }
    }


    /// <summary>
    /// Colored Enum Member dark 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt_11d")]
    [Name("VA Enum Member (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class EnumMemberTooltip11dFormat : ClassificationFormatDefinition
    {
        internal EnumMemberTooltip11dFormat()
        {
            DisplayName = "VA Enum Member (tooltip 11d)";
            // This is the single enum member color that differs from the rest.
            ForegroundColor = Color.FromRgb(185, 119, 30);
        }
    }


    #endregion

    #region Namespace

    /// <summary>
    /// Namespace color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace")]
    [Name("VA Namespace")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]

    internal sealed class NamespaceFormat : ClassificationFormatDefinition
    {
        internal NamespaceFormat()
        {
            DisplayName = "VA Namespace";
            // Namespace and class share this default, so giving namespaces their own color means
            // editing this line.
            ForegroundColor = Color.FromRgb(0, 0, 255);
        }
    }


    /// <summary>
    /// Namespace color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt")]
    [Name("VA Namespace (tooltip)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class NamespaceTooltipFormat : ClassificationFormatDefinition
    {
        internal NamespaceTooltipFormat()
        {
            DisplayName = "VA Namespace (tooltip)";
            // This matches NamespaceFormat, just as ClassTooltipFormat matches ClassFormat.
            ForegroundColor = Color.FromRgb(0, 0, 255);
        }
    }


    /// <summary>
    /// Colored VA Namespace Light 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt_11l")]
    [Name("VA Namespace (tooltip 11l)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class NamespaceTooltip11lFormat : ClassificationFormatDefinition
    {
        internal NamespaceTooltip11lFormat()
        {
            DisplayName = "VA Namespace (tooltip 11l)";
            // This is the same RGB as ClassTooltip11lFormat.
            ForegroundColor = Color.FromRgb(33, 111, 133);
        }
    }


    /// <summary>
    /// Colored VA Namespace Dark 11.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt_11d")]
    [Name("VA Namespace (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class NamespaceTooltip11dFormat : ClassificationFormatDefinition
    {
        internal NamespaceTooltip11dFormat()
        {
            DisplayName = "VA Namespace (tooltip 11d)";
            // This is the 11d namespace color, distinct from ClassTooltip11dFormat.
            ForegroundColor = Color.FromRgb(184, 215, 163);
        }
    }


    // Tooltips dark theme
    #region Tooltips - dark theme
    /// <summary>
    /// keyword color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "keyword_tt_11d")]
    [Name("keyword (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class KeywordTooltip11dFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// The keyword, number, operator, string, text and comment tooltip formats exist only in an
        /// 11d form. No plain or 11l counterpart of them is defined here, and their names carry no
        /// vax_type prefix.
        /// </summary>
        internal KeywordTooltip11dFormat()
        {
            DisplayName = "keyword (tooltip 11d)";
            ForegroundColor = Color.FromRgb(86, 156, 214);
        }
    }


    /// <summary>
    /// number color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "number_tt_11d")]
    [Name("number (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class NumberTooltip11dFormat : ClassificationFormatDefinition
    {
        internal NumberTooltip11dFormat()
        {
            DisplayName = "number (tooltip 11d)";
            // This is the 11d number color used for spans classified number_tt_11d.
            ForegroundColor = Color.FromRgb(181, 206, 168);
        }
    }


    /// <summary>
    /// Operator color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "operator_tt_11d")]
    [Name("operator (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class OperatorTooltip11dFormat : ClassificationFormatDefinition
    {
        internal OperatorTooltip11dFormat()
        {
            DisplayName = "operator (tooltip 11d)";
            // This is the 11d operator color used for spans classified operator_tt_11d.
            ForegroundColor = Color.FromRgb(180, 180, 180);
        }
    }


    /// <summary>
    /// string color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "string_tt_11d")]
    [Name("string (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class StringTooltip11dFormat : ClassificationFormatDefinition
    {
        internal StringTooltip11dFormat()
        {
            DisplayName = "string (tooltip 11d)";
            // This is the 11d string color used for spans classified string_tt_11d.
            ForegroundColor = Color.FromRgb(214, 157, 133);
        }
    }


    /// <summary>
    /// text color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "text_tt_11d")]
    [Name("text (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class TextTooltip11dFormat : ClassificationFormatDefinition
    {
        internal TextTooltip11dFormat()
        {
            DisplayName = "text (tooltip 11d)";
            // This is the 11d text color used for spans classified text_tt_11d, the plainest of
            // this group.
            ForegroundColor = Color.FromRgb(220, 220, 220);
        }
    }


    /// <summary>
    /// comment color.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "comment_tt_11d")]
    [Name("comment (tooltip 11d)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class CommentTooltip11dFormat : ClassificationFormatDefinition
    {
        internal CommentTooltip11dFormat()
        {
            DisplayName = "comment (tooltip 11d)";
            // This is the 11d comment color used for spans classified comment_tt_11d, and it is
            // the last format of the 11d-only group.
            ForegroundColor = Color.FromRgb(96, 139, 78);
        }
    }
    #endregion


    #endregion

    // Highlighting matching braces black or red when braces don't match
    #region Highlight matching braces

    /// <summary>
    /// Classification type for matching braces
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_brace_matching")]
    [Name("VA Brace Matching")]
#pragma warning disable CS0618 // Type or member is obsolete
    [Order(After = Priority.High)]
#pragma warning restore CS0618 // Type or member is obsolete
    [UserVisible(true)]
    internal sealed class BraceMatchingFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Ordering after Priority.High ranks this above formats at high priority, so the bold
        /// foreground wins over syntax colors on a brace span. Priority is obsolete, which is why
        /// CS0618 is silenced around the attribute only.
        /// </summary>
        internal BraceMatchingFormat()
        {
            DisplayName = "VA Brace Matching";
            ForegroundColor = Colors.Black;
            // IsBold is set together with the color, so a matched brace still stands out if the
            // user changes its color.
            IsBold = true;
        }
    }


    /// <summary>
    /// Classification type for brace errors
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_brace_error")]
    [Name("VA Brace Error")]
#pragma warning disable CS0618 // Type or member is obsolete
    [Order(After = Priority.High)]
#pragma warning restore CS0618 // Type or member is obsolete
    [UserVisible(true)]
    internal sealed class BraceErrorFormat : ClassificationFormatDefinition
    {
        internal BraceErrorFormat()
        {
            // This has the same order and weight as BraceMatchingFormat; only the color differs.
            DisplayName = "VA Brace Error";
            ForegroundColor = Colors.Red;
            // With IsBold on both brace formats, switching a span from matching to error changes
            // only its color.
            IsBold = true;
        }
    }

    #endregion

    // Find References
    #region Find References

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_ref")]
    [Name("VA Find Reference")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]
    internal sealed class FindReferenceFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// This is the first background-only format. It sets no foreground, so classified text
        /// keeps whatever foreground other formats give it.
        /// </summary>
        internal FindReferenceFormat()
        {
            DisplayName = "VA Find Reference";
            // Find reference spans get this background.
            BackgroundColor = Color.FromRgb(224, 255, 255);
        }
    }


    /// <summary>
    /// Background color for VA_FindRef items that have been modified.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_ref_modified")]
    [Name("VA Find Reference (Modified)")]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    [UserVisible(true)]
    internal sealed class FindReferenceModifiedFormat : ClassificationFormatDefinition
    {
        internal FindReferenceModifiedFormat()
        {
            DisplayName = "VA Find Reference (Modified)";
            // This uses a background distinct from FindReferenceFormat, so modified references can
            // be told apart from unmodified ones on the same screen.
            BackgroundColor = Color.FromRgb(255, 228, 225);
        }
    }


    // Unlike the find reference formats, this one is ordered after Priority.Default rather than
    // after Formal Language Priority, still below MarkerPlaceholder. Its background RGB is the
    // same as BuildOutputFormat's.
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_result")]
    [Name("VA Find Result")]
#pragma warning disable CS0618 // Type or member is obsolete
    [Order(After = Priority.Default, Before = "MarkerPlaceholder")]
#pragma warning restore CS0618 // Type or member is obsolete
    [UserVisible(true)]
    internal sealed class FindResultFormat : ClassificationFormatDefinition
    {
        internal FindResultFormat()
        {
            DisplayName = "VA Find Result";
            // Only the background is set, like the find reference formats.
            BackgroundColor = Color.FromRgb(255, 255, 183);
        }
    }


    #endregion

    #region Hashtag

    // This shares the Priority.High ordering and bold weight of the brace formats, so a hashtag
    // span overrides ordinary syntax colors in both color and weight.
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_hashtag")]
    [Name("VA Hashtag")]
#pragma warning disable CS0618 // Type or member is obsolete
    [Order(After = Priority.High)]
#pragma warning restore CS0618 // Type or member is obsolete
    [UserVisible(true)]
    internal sealed class HashtagFormat : ClassificationFormatDefinition
    {
        internal HashtagFormat()
        {
            DisplayName = "VA Hashtag";
            ForegroundColor = Colors.Green;
            IsBold = true;
        }
    }
    #endregion // Hashtag

    #region Misc other classifications

    /// <summary>
    /// This is the only format here ordered after MarkerPlaceholder, which ranks it above every
    /// format placed before that marker. It is not user visible.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output")]
    [Name("VA Build Output")]
    [UserVisible(false)]
    [Order(After = "MarkerPlaceholder")]
    internal sealed class BuildOutputFormat : ClassificationFormatDefinition
    {
        internal BuildOutputFormat()
        {
            DisplayName = "VA Build Output";
            BackgroundColor = Color.FromRgb(255, 255, 183);
            // Both background and foreground are set, so neither is taken from lower-ranked
            // formats on the same span.
            ForegroundColor = Color.FromRgb(0, 0, 0);
        }
    }


    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output_alt")]
    [Name("VA Build Output (alt)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class BuildOutputAltFormat : ClassificationFormatDefinition
    {
        internal BuildOutputAltFormat()
        {
            DisplayName = "VA Build Output (alt)";
            // This sets only a background, with the foreground left to other formats, and it sits
            // at Priority.Default ordering rather than after MarkerPlaceholder.
            BackgroundColor = Color.FromRgb(80, 80, 32);
        }
    }


    /// <summary>
    /// This format's background is not fixed in code; the constructor may take it from a setting.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output_custom")]
    [Name("VA Build Output (custom)")]
    [UserVisible(false)]
    [Order(Before = Priority.Default)]
    internal sealed class BuildOutputCustomFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// The setting is read once, when the composition builds this part. Nothing here reacts to
        /// later changes, so a new value shows only after the format is created again.
        /// </summary>
        internal BuildOutputCustomFormat()
        {
            DisplayName = "VA Build Output (custom)";

            // Any exception from reaching the service or its settings is caught and ignored. Only
            // DisplayName stays set, so the format has no background of its own instead of failing
            // the part's construction.
            try
            {
                int customColour = DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.ColorBuildOutputBg;
                // A value of -1 leaves the background unset. It must be checked before the masks,
                // because -1 has every bit set and would otherwise become 255, 255, 255.
                if (customColour != -1)
                {
                    // The int holds red in its lowest byte, green in the next and blue in the
                    // third, and the top byte is dropped. For example, 0x00336699 gives red 0x99 =
                    // 153, green 0x66 = 102 and blue 0x33 = 51. The masks keep each value in 0 to
                    // 255, so the byte casts cannot overflow even in a checked context.
                    BackgroundColor = Color.FromRgb(
                        (byte)(customColour & 0xff)
                        , (byte)((customColour >> 8) & 0xff)
                        , (byte)((customColour >> 16) & 0xff));
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
    #endregion // Misc other classifications
}
