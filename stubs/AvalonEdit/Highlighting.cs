// Stand-in for ICSharpCode.AvalonEdit.Highlighting (AvalonEdit's highlighting model and .xshd loader).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Highlighting
{
	[Serializable]
	public abstract class HighlightingBrush
	{
		public abstract Brush GetBrush(ITextRunConstructionContext context);
	}

	[Serializable]
	sealed class SimpleHighlightingBrush : HighlightingBrush
	{
		readonly SolidColorBrush brush;
		public SimpleHighlightingBrush(Color color) { brush = new SolidColorBrush(color); brush.Freeze(); }
		public override Brush GetBrush(ITextRunConstructionContext context) => brush;
		public override string ToString() => brush.ToString();
	}

	public class HighlightingColor
	{
		public string Name { get; set; }
		public HighlightingBrush Foreground { get; set; }
		public FontWeight? FontWeight { get; set; }
	}

	public class HighlightingRule
	{
		public HighlightingColor Color { get; set; }
	}

	public class HighlightingSpan
	{
		public HighlightingColor StartColor { get; set; }
		public HighlightingColor EndColor { get; set; }
		public HighlightingRuleSet RuleSet { get; set; }
	}

	public class HighlightingRuleSet
	{
		public IList<HighlightingSpan> Spans { get; } = new List<HighlightingSpan>();
		public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
	}

	public interface IHighlightingDefinition
	{
		IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
	}

	public interface IHighlightingDefinitionReferenceResolver { }

	public class HighlightingManager : IHighlightingDefinitionReferenceResolver
	{
		public static HighlightingManager Instance { get; } = new HighlightingManager();
	}
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
	/// <summary>Reads the named colors of an .xshd (version 2) file: nothing paints its rule sets here.</summary>
	public static class HighlightingLoader
	{
		sealed class Definition : IHighlightingDefinition
		{
			public IEnumerable<HighlightingColor> NamedHighlightingColors { get; set; }
		}

		public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
		{
			var root = XDocument.Load(reader).Root;
			return new Definition
			{
				NamedHighlightingColors = root.Elements(root.Name.Namespace + "Color").Select(c => new HighlightingColor
				{
					Name = (string)c.Attribute("name"),
					Foreground = c.Attribute("foreground") == null ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString((string)c.Attribute("foreground"))),
				}).ToList(),
			};
		}
	}
}
