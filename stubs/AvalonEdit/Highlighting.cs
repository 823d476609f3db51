// Stand-in for ICSharpCode.AvalonEdit.Highlighting (AvalonEdit's highlighting model and .xshd loader).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
		public FontStyle? FontStyle { get; set; }
	}

	public class HighlightingRule
	{
		public Regex Regex { get; set; }
		public HighlightingColor Color { get; set; }
	}

	public class HighlightingSpan
	{
		public Regex StartExpression { get; set; }
		public Regex EndExpression { get; set; }
		public HighlightingColor SpanColor { get; set; }
		public HighlightingColor StartColor { get; set; }
		public HighlightingColor EndColor { get; set; }
		public HighlightingRuleSet RuleSet { get; set; }
	}

	public class HighlightingRuleSet
	{
		public string Name { get; set; }
		public IList<HighlightingSpan> Spans { get; } = new List<HighlightingSpan>();
		public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
	}

	public interface IHighlightingDefinition
	{
		string Name { get; }
		HighlightingRuleSet MainRuleSet { get; }
		HighlightingColor GetNamedColor(string name);
		HighlightingRuleSet GetNamedRuleSet(string name);
		IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
	}

	public interface IHighlightingDefinitionReferenceResolver
	{
		IHighlightingDefinition GetDefinition(string name);
	}

	public class HighlightingManager : IHighlightingDefinitionReferenceResolver
	{
		public static HighlightingManager Instance { get; } = new HighlightingManager();
		readonly Dictionary<string, IHighlightingDefinition> definitions = new Dictionary<string, IHighlightingDefinition>();

		public IHighlightingDefinition GetDefinition(string name)
		{
			lock (definitions)
				return definitions.TryGetValue(name, out var d) ? d : null;
		}

		internal void Remember(IHighlightingDefinition def)
		{
			if (def.Name != null)
				lock (definitions)
					definitions[def.Name] = def;
		}
	}
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
	/// <summary>Reads the .xshd (version 2) form: Color, RuleSet, Keywords/Word, Rule, Span/Begin/End.</summary>
	public static class HighlightingLoader
	{
		sealed class Definition : IHighlightingDefinition
		{
			public string Name { get; set; }
			public HighlightingRuleSet MainRuleSet { get; set; }
			public readonly Dictionary<string, HighlightingColor> Colors = new Dictionary<string, HighlightingColor>();
			public readonly Dictionary<string, HighlightingRuleSet> RuleSets = new Dictionary<string, HighlightingRuleSet>();
			public HighlightingColor GetNamedColor(string name) => name != null && Colors.TryGetValue(name, out var c) ? c : null;
			public HighlightingRuleSet GetNamedRuleSet(string name) => RuleSets.TryGetValue(name ?? "", out var r) ? r : null;
			public IEnumerable<HighlightingColor> NamedHighlightingColors => Colors.Values;
		}

		public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
		{
			var root = XDocument.Load(reader).Root;
			XNamespace ns = root.Name.Namespace;
			var def = new Definition { Name = (string)root.Attribute("name") };
			foreach (var c in root.Elements(ns + "Color"))
				def.Colors[(string)c.Attribute("name")] = ReadColor(c);
			foreach (var rs in root.Elements(ns + "RuleSet"))
				def.RuleSets[(string)rs.Attribute("name") ?? ""] = new HighlightingRuleSet { Name = (string)rs.Attribute("name") };
			foreach (var rs in root.Elements(ns + "RuleSet"))
				Fill(def, def.GetNamedRuleSet((string)rs.Attribute("name")), rs, ns, resolver);
			def.MainRuleSet = def.GetNamedRuleSet("");
			(resolver as HighlightingManager)?.Remember(def);
			return def;
		}

		static HighlightingColor ReadColor(XElement e)
		{
			var c = new HighlightingColor { Name = (string)e.Attribute("name") };
			string fg = (string)e.Attribute("foreground"), fw = (string)e.Attribute("fontWeight"), fs = (string)e.Attribute("fontStyle");
			if (fg != null)
				c.Foreground = new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(fg));
			if (fw != null)
				c.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(fw);
			if (fs != null)
				c.FontStyle = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(fs);
			return c;
		}

		static HighlightingColor ColorOf(Definition def, XElement e)
		{
			var named = def.GetNamedColor((string)e.Attribute("color"));
			return named ?? (e.Attribute("foreground") != null || e.Attribute("fontWeight") != null ? ReadColor(e) : null);
		}

		static void Fill(Definition def, HighlightingRuleSet set, XElement rs, XNamespace ns, IHighlightingDefinitionReferenceResolver resolver)
		{
			var options = (bool?)rs.Attribute("ignoreCase") == true ? RegexOptions.IgnoreCase : RegexOptions.None;
			foreach (var e in rs.Elements())
			{
				if (e.Name == ns + "Keywords")
				{
					var words = e.Elements(ns + "Word").Select(w => Regex.Escape(w.Value));
					set.Rules.Add(new HighlightingRule { Color = ColorOf(def, e), Regex = new Regex(@"\b(?>" + string.Join("|", words) + @")\b", options) });
				}
				else if (e.Name == ns + "Rule")
					set.Rules.Add(new HighlightingRule { Color = ColorOf(def, e), Regex = new Regex(e.Value.Trim(), options) });
				else if (e.Name == ns + "Span")
				{
					var begin = e.Element(ns + "Begin");
					var end = e.Element(ns + "End");
					string b = (string)e.Attribute("begin") ?? begin?.Value, en = (string)e.Attribute("end") ?? end?.Value;
					var span = new HighlightingSpan
					{
						SpanColor = ColorOf(def, e),
						StartColor = begin != null ? ColorOf(def, begin) : null,
						EndColor = end != null ? ColorOf(def, end) : null,
						StartExpression = new Regex(b, options),
						EndExpression = en != null ? new Regex(en, options) : null,
					};
					var inner = e.Element(ns + "RuleSet");
					string reference = (string)e.Attribute("ruleSet");
					if (inner != null)
						Fill(def, span.RuleSet = new HighlightingRuleSet(), inner, ns, resolver);
					else if (reference != null)
					{
						int slash = reference.IndexOf('/');
						span.RuleSet = slash < 0 ? def.GetNamedRuleSet(reference)
							: resolver?.GetDefinition(reference.Substring(0, slash))?.GetNamedRuleSet(reference.Substring(slash + 1));
					}
					set.Spans.Add(span);
				}
			}
		}
	}
}
