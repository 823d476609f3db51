// One solution-shared link of SolutionSettings (019 HwSolution.cs calls it IFileSettings; 006 HwLinkOptions reads it
// as SolutionFileSource): the link's settings from its .xsld elements, overlaid by what the options write into it.
using System;
using System.Collections.Generic;

namespace DradaVia.SourceLinks
{
	internal sealed class SolutionFileSource : ISettingsProvider<LinkSettings>, ISettingsReader<LinkSettings>, ISettingsWriter<LinkSettings>
	{
		private readonly SolutionSettings owner;
		private readonly Func<LinkSettings, string> source;
		private readonly Dictionary<LinkSettings, string> written = new Dictionary<LinkSettings, string>();
		private bool dirty;

		public SolutionFileSource(SolutionSettings owner, Func<LinkSettings, string> source)
		{
			this.owner = owner;
			this.source = source;
			owner.AddLink(this);
		}

		public Guid GetId() => SourceLinkUtil.ParseGuid(GetText(LinkSettings.Id)) ?? Guid.Empty;
		public string GetText(LinkSettings setting) => written.TryGetValue(setting, out var value) ? value : source(setting);
		public string GetFilePath() => owner.GetLinkFilePath(GetId());
		public bool IsDirty() => dirty;
		// HwOptions marks the links it removed: what was written into one before (a plugin's stamp refresh) no longer keeps it.
		public void MarkDirty() { dirty = true; written.Clear(); }
		public void ClearDirty() => dirty = false;
		internal bool HasWrites() => written.Count > 0;

		public IEnumerable<KeyValuePair<LinkSettings, string>> GetSettings()
		{
			foreach (LinkSettings setting in Enum.GetValues(typeof(LinkSettings)))
				yield return new KeyValuePair<LinkSettings, string>(setting, GetText(setting));
		}

		public ISettingsReader<LinkSettings> CreateReader() => this;
		public ISettingsWriter<LinkSettings> CreateWriter() => this;
		public int GetLevel() => 1;
		public void Reset() => written.Clear();
		public void Dispose() { }

		public T Read<T>(LinkSettings key, T defaultValue = default(T))
		{
			var text = GetText(key);
			return text == null ? defaultValue : (T)Convert.ChangeType(text, typeof(T));
		}

		public bool Write<T>(LinkSettings key, T value)
		{
			written[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
			dirty = true;
			return true;
		}
	}
}
