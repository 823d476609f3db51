/*
 * Classifies build-output lines for coloring, and defines how named classification types look in
 * the editor. BuildOutputClassifier passes each line's text to the VaManagedService, which decides
 * whether to color it and which part. The classifier returns at most one span, tagged with one of
 * three classification types that its constructor looks up once. The type depends on a configured
 * background setting or, if that is not set, on whether the editor's plain-text background is
 * dark. That background is read from font and color storage again only after more than five
 * seconds pass between calls. The remaining classes are MEF-exported format definitions that give
 * classification type names italic, bold, near-invisible or colored text.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Media;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
	internal sealed class BuildOutputClassifier : IClassifier
	{
		/// <summary>
		/// The plain-text background last read from font and color storage. It stays null until a
		/// read succeeds, and a failed read leaves the previous value in place.
		/// </summary>
		private uint? cachedBackground;

		/// <summary>
		/// Environment.TickCount from the last call to GetCurrentClassification that reached the
		/// cache check. Zero means no check has happened yet, which forces the first read from
		/// storage.
		/// </summary>
		private int lastBackgroundCheck;

		/// <summary>
		/// Used for a light background. buildOutputAltType is used for a dark one, and
		/// buildOutputCustomType is used when ColorBuildOutputBg is set.
		/// </summary>
		private IClassificationType buildOutputType;

		private IClassificationType buildOutputAltType;

		private IClassificationType buildOutputCustomType;

		/// <summary>
		/// Set only in the constructor. When true, every GetClassificationSpans call returns an
		/// empty list for the lifetime of this instance.
		/// </summary>
		private bool suppressed;

		public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

		/// <summary>
		/// Looks up the three build-output classification types by name once, so later calls to
		/// GetClassificationSpans do no registry lookups.
		/// </summary>
		internal BuildOutputClassifier(IClassificationTypeRegistryService registry)
		{
			buildOutputType = registry.GetClassificationType("vax_type_build_output");
			buildOutputAltType = registry.GetClassificationType("vax_type_build_output_alt");
			buildOutputCustomType = registry.GetClassificationType("vax_type_build_output_custom");
			// The classifier disables itself only when a type named LogCustom1 is registered and
			// the service reports IdeVersion 10. If the service is null here, the classifier stays
			// enabled.
			if (registry.GetClassificationType("LogCustom1") != null)
			{
				VaManagedService vaManagedService = VaManagedService.Get();
				if (vaManagedService != null && vaManagedService.Settings.IdeVersion == 10)
				{
					suppressed = true;
				}
			}
		}

		/// <summary>
		/// Each call builds a new list. It stays empty unless the classifier is enabled, the
		/// service exists, VA is enabled, build-output coloring is on, and ColourBuildOutputLine
		/// both returns true and sets colour.
		/// </summary>
		public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
		{
			// Throws when called off the UI thread. GetCurrentClassification makes the same check,
			// because it reads settings and a global service.
			ThreadHelper.ThrowIfNotOnUIThread("GetClassificationSpans");
			List<ClassificationSpan> list = new List<ClassificationSpan>();
			if (suppressed)
			{
				return list;
			}
			// The service is fetched again on every call rather than cached, so settings changes
			// take effect on the next line classified.
			VaManagedService vaManagedService = VaManagedService.Get();
			if (vaManagedService == null)
			{
				return list;
			}
			VaSettings settings = vaManagedService.Settings;
			if (!settings.VaEnabled)
			{
				return list;
			}
			// Checked after VaEnabled, so turning VA off suppresses coloring even when
			// ColorBuildOutput is on.
			if (!settings.ColorBuildOutput)
			{
				return list;
			}
			// The service fills start and end as character offsets within the line text, not as
			// snapshot positions.
			int start = 0;
			int end = 0;
			bool colour = false;
			// A true return with colour left false still produces no span. Only the combination of
			// both adds the single span.
			if (vaManagedService.ColourBuildOutputLine(lineSpan.GetText(), ref start, ref end, ref colour))
			{
				IClassificationType classificationType = null;
				if (colour)
				{
					if (classificationType == null)
					{
						// The classification is chosen per colored line, so a background change
						// shows up on later lines without recreating the classifier.
						classificationType = GetCurrentClassification();
					}
					// Offsets are rebased onto the snapshot. For example, if the line starts at
					// position 1000 and the service returns start 4 and end 20, the span covers
					// 1004 to 1020.
					list.Add(new ClassificationSpan(new SnapshotSpan(lineSpan.Start + start, lineSpan.Start + end), classificationType));
				}
			}
			return list;
		}

		/// <summary>
		/// Chooses among the three types in a fixed order. First comes the custom type when a
		/// custom background is configured. Otherwise the alternate type is used for a dark
		/// plain-text background, and the default type for anything else, including an unknown
		/// background.
		/// </summary>
		private IClassificationType GetCurrentClassification()
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetCurrentClassification");
			// Any value other than -1 selects the custom type immediately. In that case storage is
			// not read and lastBackgroundCheck is not updated.
			if (VaManagedService.Get().Settings.ColorBuildOutputBg != -1)
			{
				return buildOutputCustomType;
			}
			uint? background = default(uint?);
			// The cached value is reused within 5000 ms. For example, with a last check at tick
			// 10000, a call at 14000 (difference 4000) reuses it, while a call at 15001 reads
			// storage again.
			if (lastBackgroundCheck != 0 && Environment.TickCount - lastBackgroundCheck <= 5000)
			{
				background = cachedBackground;
			}
			else
			{
				// Any exception during the read is swallowed. background then stays null, so this
				// call returns buildOutputType, and cachedBackground keeps its older value.
				try
				{
					IVsFontAndColorStorage vsFontAndColorStorage = (IVsFontAndColorStorage)Package.GetGlobalService(typeof(SVsFontAndColorStorage));
					Guid pGUID = new Guid("9973EFDF-317D-431c-8BC1-5E88CBFD4F7F");
					// The category must be open before GetItem can read the Plain Text item. It is
					// closed again once the background has been taken.
					vsFontAndColorStorage.OpenCategory(ref pGUID, 11u);
					ColorableItemInfo[] itemInfo = new ColorableItemInfo[1];
					vsFontAndColorStorage.GetItem("Plain Text", itemInfo);
					// crBackground is a Win32 COLORREF with red in the low byte, which is why
					// IsDark treats it specially.
					background = itemInfo[0].crBackground;
					vsFontAndColorStorage.CloseCategory();
					// The cache is written only after a successful read, so a later failed read
					// cannot clear it.
					cachedBackground = background;
				}
				catch (Exception)
				{
				}
			}
			// This runs on cached calls too, so the five-second window restarts on every call.
			// Storage is read again only after a pause of more than five seconds between calls.
			lastBackgroundCheck = Environment.TickCount;
			// A null background, meaning it was never read successfully, counts as light.
			if (background.HasValue && IsDark(background.Value))
			{
				return buildOutputAltType;
			}
			return buildOutputType;
		}

		/// <summary>
		/// Treats a color as dark only when all three channels are below 64.
		/// </summary>
		private static bool IsDark(uint colorRef)
		{
			// Masking to 24 bits gives FromArgb an alpha of zero. Because COLORREF stores red
			// lowest, R and B come out swapped, which does not matter here since all three
			// channels are tested alike.
			System.Drawing.Color color = System.Drawing.Color.FromArgb((int)(colorRef & 0xFFFFFF));
			// For example, 0x1E1E1E has channels of 30 each and is dark. 0x404040 has channels of
			// 64, which is not below 64, so it counts as light.
			return color.R < 64 && color.G < 64 && color.B < 64;
		}
	}
	/// <summary>
	/// Adds italics to any span tagged vax_type_italic. UserVisible(false) keeps it out of the
	/// user's color settings, and it is ordered after High Priority.
	/// </summary>
	[Order(After = "High Priority")]
	[Name("vax_format_italic")]
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic")]
	internal sealed class ItalicFormat : ClassificationFormatDefinition
	{
		internal ItalicFormat()
		{
			base.IsItalic = true;
		}
	}
	/// <summary>
	/// The first of a set of italic definitions, each tied to one classification type name. Each
	/// also sets an explicit oblique typeface, so a span shows in that face instead of a
	/// synthesized slant of the base font.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono")]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_mono")]
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class ItalicCascadiaMonoFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono Oblique");
		}
	}
	/// <summary>
	/// Same pattern as above, with the ExtraLight oblique face for its own classification type.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_extralight")]
	[Name("vax_format_italic_cascadia_mono_extralight")]
	[UserVisible(false)]
	[Order(After = "High Priority")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class ItalicCascadiaMonoExtraLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoExtraLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono ExtraLight Oblique");
		}
	}
	/// <summary>
	/// Same pattern, using the Light oblique face.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_light")]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_mono_light")]
	[UserVisible(false)]
	internal sealed class ItalicCascadiaMonoLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono Light Oblique");
		}
	}
	/// <summary>
	/// Same pattern, using the SemiBold oblique face.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_semibold")]
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_mono_semibold")]
	internal sealed class ItalicCascadiaMonoSemiBoldFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoSemiBoldFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono SemiBold Oblique");
		}
	}
	/// <summary>
	/// Same pattern, using the SemiLight oblique face.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_semilight")]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_mono_semilight")]
	[Order(After = "High Priority")]
	internal sealed class ItalicCascadiaMonoSemiLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoSemiLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono SemiLight Oblique");
		}
	}
	/// <summary>
	/// Begins the second family of italic definitions, following the same name-to-typeface pattern
	/// as the first.
	/// </summary>
	[Order(After = "High Priority")]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code")]
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_code")]
	internal sealed class ItalicCascadiaCodeFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodeFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code Oblique");
		}
	}
	/// <summary>
	/// ExtraLight weight of the second family.
	/// </summary>
	[Name("vax_format_italic_cascadia_code_extralight")]
	[UserVisible(false)]
	[Order(After = "High Priority")]
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_extralight")]
	internal sealed class ItalicCascadiaCodeExtraLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodeExtraLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code ExtraLight Oblique");
		}
	}
	/// <summary>
	/// Light weight of the second family.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_light")]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_code_light")]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	internal sealed class ItalicCascadiaCodeLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodeLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code Light Oblique");
		}
	}
	/// <summary>
	/// SemiBold weight of the second family.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_semibold")]
	[UserVisible(false)]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_code_semibold")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class ItalicCascadiaCodeSemiBoldFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodeSemiBoldFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code SemiBold Oblique");
		}
	}
	/// <summary>
	/// SemiLight weight of the second family.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_semilight")]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_code_semilight")]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	internal sealed class ItalicCascadiaCodeSemiLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodeSemiLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code SemiLight Oblique");
		}
	}
	/// <summary>
	/// Begins the PL variants of the first family. The classification type name must match exactly
	/// for a span to pick up this face.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_mono_pl")]
	[Order(After = "High Priority")]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl")]
	internal sealed class ItalicCascadiaMonoPlFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoPlFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono PL Oblique");
		}
	}
	/// <summary>
	/// ExtraLight PL variant.
	/// </summary>
	[Name("vax_format_italic_cascadia_mono_pl_extralight")]
	[Order(After = "High Priority")]
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(false)]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_extralight")]
	internal sealed class ItalicCascadiaMonoPlExtraLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoPlExtraLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono PL ExtraLight Oblique");
		}
	}
	/// <summary>
	/// Light PL variant.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_light")]
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_mono_pl_light")]
	[Order(After = "High Priority")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class ItalicCascadiaMonoPlLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoPlLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono PL Light Oblique");
		}
	}
	/// <summary>
	/// SemiBold PL variant.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[Name("vax_format_italic_cascadia_mono_pl_semibold")]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_semibold")]
	[Order(After = "High Priority")]
	[UserVisible(false)]
	internal sealed class ItalicCascadiaMonoPlSemiBoldFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoPlSemiBoldFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono PL SemiBold Oblique");
		}
	}
	/// <summary>
	/// SemiLight PL variant.
	/// </summary>
	[UserVisible(false)]
	[Name("vax_format_italic_cascadia_mono_pl_semilight")]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_semilight")]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	internal sealed class ItalicCascadiaMonoPlSemiLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaMonoPlSemiLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Mono PL SemiLight Oblique");
		}
	}
	/// <summary>
	/// Begins the PL variants of the second family.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(false)]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl")]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_code_pl")]
	internal sealed class ItalicCascadiaCodePlFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodePlFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code PL Oblique");
		}
	}
	/// <summary>
	/// ExtraLight PL variant of the second family.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_extralight")]
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_code_pl_extralight")]
	internal sealed class ItalicCascadiaCodePlExtraLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodePlExtraLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code PL ExtraLight Oblique");
		}
	}
	/// <summary>
	/// Light PL variant of the second family.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_light")]
	[UserVisible(false)]
	[Order(After = "High Priority")]
	[Name("vax_format_italic_cascadia_code_pl_light")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class ItalicCascadiaCodePlLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodePlLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code PL Light Oblique");
		}
	}
	/// <summary>
	/// SemiBold PL variant of the second family.
	/// </summary>
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	[Order(After = "High Priority")]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_semibold")]
	[Name("vax_format_italic_cascadia_code_pl_semibold")]
	internal sealed class ItalicCascadiaCodePlSemiBoldFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodePlSemiBoldFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code PL SemiBold Oblique");
		}
	}
	/// <summary>
	/// SemiLight PL variant of the second family.
	/// </summary>
	[Name("vax_format_italic_cascadia_code_pl_semilight")]
	[Order(After = "High Priority")]
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_semilight")]
	[UserVisible(false)]
	internal sealed class ItalicCascadiaCodePlSemiLightFormat : ClassificationFormatDefinition
	{
		internal ItalicCascadiaCodePlSemiLightFormat()
		{
			base.IsItalic = true;
			base.FontTypeface = new Typeface("Cascadia Code PL SemiLight Oblique");
		}
	}
	/// <summary>
	/// Makes spans tagged vax_type_bold bold without changing their typeface or color. It is hidden
	/// from user settings.
	/// </summary>
	[Name("vax_format_bold")]
	[Export(typeof(EditorFormatDefinition))]
	[UserVisible(false)]
	[Order(After = "High Priority")]
	[ClassificationType(ClassificationTypeNames = "vax_type_bold")]
	internal sealed class BoldFormat : ClassificationFormatDefinition
	{
		internal BoldFormat()
		{
			base.IsBold = true;
		}
	}
	/// <summary>
	/// Sets both foreground and background opacity to 1E-08, which makes tagged text practically
	/// invisible while its span stays in place. It is ordered after Default Priority rather than
	/// High Priority.
	/// </summary>
	[Name("vax_format_transparent")]
	[Order(After = "Default Priority")]
	[UserVisible(false)]
	[ClassificationType(ClassificationTypeNames = "vax_type_transparent")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class TransparentFormat : ClassificationFormatDefinition
	{
		internal TransparentFormat()
		{
			base.BackgroundOpacity = 1E-08;
			base.ForegroundOpacity = 1E-08;
		}
	}
	/// <summary>
	/// User-visible, so its color can be changed under the name VA Variable. It is ordered between
	/// Formal Language Priority and MarkerPlaceholder, with a default foreground of dark blue (0,
	/// 0, 128).
	/// </summary>
	[Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
	[ClassificationType(ClassificationTypeNames = "vax_type_var")]
	[Name("VA Variable")]
	[UserVisible(true)]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class VariableFormat : ClassificationFormatDefinition
	{
		internal VariableFormat()
		{
			base.DisplayName = "VA Variable";
			ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 128);
		}
	}
	/// <summary>
	/// A hidden variant of the variable color, ordered before Default Priority. It uses the same
	/// default foreground (0, 0, 128) as VA Variable.
	/// </summary>
	[ClassificationType(ClassificationTypeNames = "vax_type_var_tt")]
	[UserVisible(false)]
	[Export(typeof(EditorFormatDefinition))]
	[Name("VA Variable (tooltip)")]
	[Order(Before = "Default Priority")]
	internal sealed class VariableTooltipFormat : ClassificationFormatDefinition
	{
		internal VariableTooltipFormat()
		{
			base.DisplayName = "VA Variable (tooltip)";
			ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 128);
		}
	}
	/// <summary>
	/// Another hidden tooltip variant, with the same foreground (0, 0, 128).
	/// </summary>
	[Order(Before = "Default Priority")]
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "vax_type_var_tt_11l")]
	[UserVisible(false)]
	[Name("VA Variable (tooltip 11l)")]
	internal sealed class VariableTooltip11lFormat : ClassificationFormatDefinition
	{
		internal VariableTooltip11lFormat()
		{
			base.DisplayName = "VA Variable (tooltip 11l)";
			ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 128);
		}
	}
	/// <summary>
	/// A hidden tooltip variant whose default foreground (189, 183, 107) differs from the other
	/// variable formats.
	/// </summary>
	[Order(Before = "Default Priority")]
	[Name("VA Variable (tooltip 11d)")]
	[UserVisible(false)]
	[ClassificationType(ClassificationTypeNames = "vax_type_var_tt_11d")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class VariableTooltip11dFormat : ClassificationFormatDefinition
	{
		internal VariableTooltip11dFormat()
		{
			base.DisplayName = "VA Variable (tooltip 11d)";
			ForegroundColor = System.Windows.Media.Color.FromRgb(189, 183, 107);
		}
	}
	/// <summary>
	/// User-visible under the name VA Method and ordered the same way as VA Variable. Its default
	/// foreground is dark red (136, 0, 0).
	/// </summary>
	[Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
	[ClassificationType(ClassificationTypeNames = "vax_type_method")]
	[UserVisible(true)]
	[Name("VA Method")]
	[Export(typeof(EditorFormatDefinition))]
	internal sealed class MethodFormat : ClassificationFormatDefinition
	{
		internal MethodFormat()
		{
			base.DisplayName = "VA Method";
			ForegroundColor = System.Windows.Media.Color.FromRgb(136, 0, 0);
		}
	}
}
