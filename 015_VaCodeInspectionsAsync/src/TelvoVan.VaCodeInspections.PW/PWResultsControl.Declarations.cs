/*
 * Declares shared static state and dependency properties for the results control, plus a nested
 * filter that decides whether a result's checker, project and file pass the include lists. The
 * filter copies its lists into case-insensitive sets on first use and rejects everything when
 * MatchesNothing is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections.PW
{
	/// <summary>
	/// Interaction logic for ResultsControl.xaml
	/// </summary>
	internal partial class PWResultsControl : System.Windows.Controls.UserControl, IPWStatusBarContent, IPWResultsCommands
	{
		/// <summary>
		/// Static, so one cache serves every control instance; keys are compared ignoring case.
		/// </summary>
		private static readonly Dictionary<string, ImageSource> _iconCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Pairs each facet's display name with an accessor that fetches that facet's filter from a
		/// given control instance.
		/// </summary>
		private static readonly (string Name, Func<PWResultsControl, PWFacetFilter> Filter)[] _facets =
		{
			("Checkers", c => c._filterCheckers),
			("Projects", c => c._filterProjects),
			("Files", c => c._filterFiles)
		};

		private static readonly QuickFixLevel[] s_filterLevels =
		{
			QuickFixLevel.Error,
			QuickFixLevel.Warning,
			QuickFixLevel.Suggestion,
			QuickFixLevel.HintUnderlined,
			QuickFixLevel.HintDimmed,
			QuickFixLevel.Custom,
			QuickFixLevel.Unevaluated
		};

		#region Dependency Properties

		/// <summary>
		/// GroupedByFile starts true for every new control.
		/// </summary>
		public static readonly DependencyProperty GroupedByFileProperty =
			DependencyProperty.Register(nameof(GroupedByFile), typeof(bool), typeof(PWResultsControl),
				new PropertyMetadata(true));

		public static readonly DependencyProperty IsDarkThemeProperty =
			DependencyProperty.Register(nameof(IsDarkTheme), typeof(bool), typeof(PWResultsControl),
				new PropertyMetadata(false));

		#endregion

		// Include lists for the checker, project and file facets; a null list admits every value.
		private sealed class ServerFilters
		{
			public List<string> IncChk;
			public List<string> IncPrj;
			public List<string> IncFile;
			public bool MatchesNothing;

			private bool _setsBuilt;
			private HashSet<string> _chk;
			private HashSet<string> _prj;
			private HashSet<string> _file;

			private static HashSet<string> AsSet(List<string> values)
			{
				if (values != null)
					return new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);
				return null;
			}

			public bool Admits(string checkName, string projectName, string filePath)
			{
				if (MatchesNothing)
					return false;

				// Sets are built only on the first call, so changes to the lists made afterwards
				// are not seen by later calls.
				if (!_setsBuilt)
				{
					_setsBuilt = true;
					_chk = AsSet(IncChk);
					_prj = AsSet(IncPrj);
					_file = AsSet(IncFile);
				}

				// A null name is tested as the empty string; for example, IncPrj of ["App"] admits
				// project "app" but rejects a null project.
				return (_chk == null || _chk.Contains(checkName ?? ""))
					&& (_prj == null || _prj.Contains(projectName ?? ""))
					&& (_file == null || _file.Contains(filePath ?? ""));
			}
		}
	}
}
