namespace TelvoVan.VaCodeInspections.IPC
{
	// Newer members of the inspector (011 ProjectItemInspector); 015 VA_Checks_PW reads them through this interface.
	public interface IProjectItemInspector2 : IProjectItemInspector
	{
		ConfigCounters TakeConfigCounters();

		void ClearProjectOptionsCache();

		void ClearSanitizeCache();
	}

	// Per-pass counters of the inspector's configuration walk (015 LocalServerIPC sends them with the walk stats).
	public class ConfigCounters
	{
		public long Calls, CacheHits, ProjectCfg_ms, FileCfg_ms, FileProps_ms, SanitizeCalls, SanitizeCacheHits, Sanitize_ms,
			DirStats, DirStatsSkipped, MakefileLoad_ms, MakefileSettings_ms, AppendIncludes_ms;
	}
}
