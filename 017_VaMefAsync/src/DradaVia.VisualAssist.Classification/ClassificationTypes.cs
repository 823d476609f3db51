/*
 * Registers a fixed set of editor classification types with the Visual Studio editor through MEF
 * exports. Each type is known only by the string in its Name attribute. Every field is an exported
 * ClassificationTypeDefinition that stays null, because MEF composition reads the Export and Name
 * attributes rather than the field value. No definition carries a BaseDefinition attribute, so
 * each type stands alone in the classification type registry instead of deriving from a built-in
 * classification. To get an IClassificationType for any entry, the registry must be asked for the
 * exact Name string used here.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;


namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// The class is static, and MEF finds its exported static fields through their attributes, so
    /// it needs no constructor, instance or other members. Its only job is to carry those
    /// attributes.
    /// </summary>
    internal static class ClassificationTypes
{
     // --------- begin font and colors   
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic")]
    internal static ClassificationTypeDefinition VaxTypeItalic = null;

    /// <summary>
    /// The italic variants follow a name_font_weight pattern in their Name strings. Only the string
    /// counts to the registry, so renaming the C# field is harmless. Changing the string breaks
    /// every lookup that still uses the old text.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMono = null;

    /// <summary>
    /// Each weight gets its own classification type rather than a parameter, because a
    /// classification type carries no arguments. Each weight is looked up by its own full name.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_extralight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoExtralight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_light")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoLight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_semibold")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoSemibold = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_semilight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoSemilight = null;

    /// <summary>
    /// The code group mirrors the mono group above weight for weight: base, extralight, light,
    /// semibold, semilight. A new weight added to one group has no counterpart in the other unless
    /// it is added there too.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCode = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_extralight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodeExtralight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_light")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodeLight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_semibold")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodeSemibold = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_semilight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodeSemilight = null;


    /// <summary>
    /// The _pl entries repeat the ten names from the two groups above one for one, with _pl
    /// inserted after the font part. The whole italic family therefore has twenty members plus the
    /// plain vax_type_italic.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoPl = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_extralight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoPlExtralight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_light")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoPlLight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_semibold")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoPlSemibold = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_semilight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaMonoPlSemilight = null;

    /// <summary>
    /// Like its neighbours, this export declares no base type, so it inherits nothing from the
    /// plain vax_type_italic entry. Any formatting attached to it has to target this name directly.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodePl = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_extralight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodePlExtralight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_light")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodePlLight = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_semibold")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodePlSemibold = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_semilight")]
    internal static ClassificationTypeDefinition VaxTypeItalicCascadiaCodePlSemilight = null;


    /// <summary>
    /// The only bold entry; unlike the italic set it has no per-font or per-weight variants.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_bold")]
    internal static ClassificationTypeDefinition VaxTypeBold = null;

    ///  end font and colors  -----------



    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_transparent")]
    internal static ClassificationTypeDefinition VaxTypeTransparent = null;

	/// <summary>
	/// This block and the three suffixed blocks below each define the same six kinds: class, var,
	/// macro, method, enum_member and namespace. Adding a kind means adding an export to each block
	/// to keep the sets parallel.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_class")]
	internal static ClassificationTypeDefinition VaxTypeClass = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_var")]
	internal static ClassificationTypeDefinition VaxTypeVar = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_macro")]
    internal static ClassificationTypeDefinition VaxTypeMacro = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_method")]
    internal static ClassificationTypeDefinition VaxTypeMethod = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_enum_member")]
    internal static ClassificationTypeDefinition VaxTypeEnumMember = null;

    /// <summary>
    /// The suffixed groups that follow build their names by appending to these six base strings.
    /// For example, vax_type_namespace becomes vax_type_namespace_tt, vax_type_namespace_tt_11l and
    /// vax_type_namespace_tt_11d.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_namespace")]
    internal static ClassificationTypeDefinition VaxTypeNamespace = null;

	// inactive code
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_class_tt")]
	internal static ClassificationTypeDefinition VaxTypeClassTt = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_var_tt")]
	internal static ClassificationTypeDefinition VaxTypeVarTt = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_macro_tt")]
    internal static ClassificationTypeDefinition VaxTypeMacroTt = null;

    /// <summary>
    /// The field name and the Name string agree here. That agreement is for readers only; MEF
    /// ignores the field name.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_method_tt")]
    internal static ClassificationTypeDefinition VaxTypeMethodTt = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_enum_member_tt")]
    internal static ClassificationTypeDefinition VaxTypeEnumMemberTt = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_namespace_tt")]
    internal static ClassificationTypeDefinition VaxTypeNamespaceTt = null;
    

    // inactive code - regions
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_class_tt_11l")]
	internal static ClassificationTypeDefinition VaxTypeClassTt11l = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_var_tt_11l")]
	internal static ClassificationTypeDefinition VaxTypeVarTt11l = null;

    /// <summary>
    /// The field is called VaxTypeMacroEnumTt11l, but the registered name is vax_type_macro_tt_11l,
    /// matching the other macro entries. Lookups must use the string, not the field name.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_macro_tt_11l")]
    internal static ClassificationTypeDefinition VaxTypeMacroEnumTt11l = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_method_tt_11l")]
    internal static ClassificationTypeDefinition VaxTypeMethodTt11l = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_enum_member_tt_11l")]
    internal static ClassificationTypeDefinition VaxTypeEnumMemberTt11l = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_namespace_tt_11l")]
    internal static ClassificationTypeDefinition VaxTypeNamespaceTt11l = null;

    // inactive code - if 0
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_class_tt_11d")]
	internal static ClassificationTypeDefinition VaxTypeClassTt11d = null;

	/// <summary>
	/// The _11d block has the same six kinds and the same ordering as the _11l block above,
	/// differing only in the final suffix.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_var_tt_11d")]
	internal static ClassificationTypeDefinition VaxTypeVarTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_macro_tt_11d")]
    internal static ClassificationTypeDefinition VaxTypeMacroTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_method_tt_11d")]
    internal static ClassificationTypeDefinition VaxTypeMethodTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_enum_member_tt_11d")]
    internal static ClassificationTypeDefinition VaxTypeEnumMemberTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_namespace_tt_11d")]
    internal static ClassificationTypeDefinition VaxTypeNamespaceTt11d = null;

    // inactive code - if 0
    [Export(typeof(ClassificationTypeDefinition))] [Name("keyword_tt_11d")]
    internal static ClassificationTypeDefinition KeywordTt11d = null;

    /// <summary>
    /// These six entries drop the vax_type_ prefix. The registry is shared across the editor, so
    /// these shorter strings identify the types on their own and must be written exactly as they
    /// are for any lookup to match.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("number_tt_11d")]
    internal static ClassificationTypeDefinition NumberTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("operator_tt_11d")]
    internal static ClassificationTypeDefinition OperatorTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("string_tt_11d")]
    internal static ClassificationTypeDefinition StringTt11d = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("text_tt_11d")]
    internal static ClassificationTypeDefinition TextTt11d = null;

    /// <summary>
    /// With this entry, the _11d suffix covers twelve names in total: the six vax_type_ kinds above
    /// plus keyword, number, operator, string, text and comment here.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("comment_tt_11d")]
    internal static ClassificationTypeDefinition CommentTt11d = null;


    /// <summary>
    /// Brace matching and brace error are separate types so that each can be formatted
    /// independently. A span tagged with one says nothing about the other.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_brace_matching")]
	internal static ClassificationTypeDefinition VaxTypeBraceMatching = null;

	/// <summary>
	/// Like every entry, this is registered as soon as MEF composes the assembly. Nothing in this
	/// class ties its registration to whether the editor ever applies it.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_brace_error")]
	internal static ClassificationTypeDefinition VaxTypeBraceError = null;

	// Find references lines
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_find_ref")]
	internal static ClassificationTypeDefinition VaxTypeFindRef = null;

	// Find references lines modified
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_find_ref_modified")]
	internal static ClassificationTypeDefinition VaxTypeFindRefModified = null;

	// Find references result
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_find_result")]
	internal static ClassificationTypeDefinition VaxTypeFindResult = null;

	// output window colors
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_build_output")]
    internal static ClassificationTypeDefinition VaxTypeBuildOutput = null;

    /// <summary>
    /// The three build output names share one prefix and differ only by the _alt and _custom
    /// suffixes. Each is still a distinct type with no relation declared between them.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_build_output_alt")]
    internal static ClassificationTypeDefinition VaxTypeBuildOutputAlt = null;

    /// <summary>
    /// Because this type has no BaseDefinition, it does not inherit any formatting from
    /// vax_type_build_output or vax_type_build_output_alt.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_build_output_custom")]
    internal static ClassificationTypeDefinition VaxTypeBuildOutputCustom = null;


    /// <summary>
    /// A single standalone type with no variants, defined after the output window entries and
    /// before the placeholder block.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_type_hashtag")]
	internal static ClassificationTypeDefinition VaxTypeHashtag = null;


    // The following types are not used but are required to keep the classification order.

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy1")]
	internal static ClassificationTypeDefinition VaxDummy1 = null;

	/// <summary>
	/// Placeholder names run from vax_dummy1 to vax_dummy17 with no gaps. The fields are never
	/// read, so only the Export and Name attributes keep each one in effect.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy2")]
	internal static ClassificationTypeDefinition VaxDummy2 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy3")]
    internal static ClassificationTypeDefinition VaxDummy3 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy4")]
    internal static ClassificationTypeDefinition VaxDummy4 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy5")]
    internal static ClassificationTypeDefinition VaxDummy5 = null;

    /// <summary>
    /// Removing any of these exports removes its name from the registry at the next composition,
    /// just as it would for the real entries above.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy6")]
	internal static ClassificationTypeDefinition VaxDummy6 = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy7")]
	internal static ClassificationTypeDefinition VaxDummy7 = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy8")]
	internal static ClassificationTypeDefinition VaxDummy8 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy9")]
	internal static ClassificationTypeDefinition VaxDummy9 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy10")]
	internal static ClassificationTypeDefinition VaxDummy10 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy11")]
    internal static ClassificationTypeDefinition VaxDummy11 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy12")]
	internal static ClassificationTypeDefinition VaxDummy12 = null;

	/// <summary>
	/// The placeholders repeat the exact attribute pattern of the real entries, so from the
	/// registry's side they are indistinguishable from them.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy13")]
    internal static ClassificationTypeDefinition VaxDummy13 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy14")]
	internal static ClassificationTypeDefinition VaxDummy14 = null;

	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy15")]
	internal static ClassificationTypeDefinition VaxDummy15 = null;

    [Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy16")]
	internal static ClassificationTypeDefinition VaxDummy16 = null;

	/// <summary>
	/// This is the last export in the class; like every other entry, its null value is never
	/// assigned or read anywhere in this code.
	/// </summary>
	[Export(typeof(ClassificationTypeDefinition))] [Name("vax_dummy17")]
	internal static ClassificationTypeDefinition VaxDummy17 = null;
}
}
