/*
 * Shows the server's performance counters as a fixed list of rows and refreshes them with a
 * background poll. Each tick of a DispatcherTimer hands the IPC call to a thread-pool thread. The
 * returned snapshot is posted back to the dispatcher, where ApplySnapshot compares it with the
 * last one applied and writes each row's Session and Total text through an index keyed by row
 * name. The constructor creates the rows once with AddRow, and SetRow only updates rows that were
 * registered that way. The worker thread shares only the in-progress and shutdown flags with the
 * UI. OnClose stops the timer and saves the poll settings and column layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using ReturnValue = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetStats.ReturnValue;

namespace TelvoVan.VaCodeInspections.PW
{
	/// <summary>Stats tab: a live list of the PW server's performance counters (tasks, timings,
	/// queue depth), polled in the background. The row set is fixed client-side.</summary>
	internal partial class PWStatsControl : UserControl, IPWStatusBarContent
	{
		/// <summary>
		/// Runs on the dispatcher at Background priority, so ticks yield to input and rendering.
		/// Its interval is set once in the constructor from _pollInterval_ms.
		/// </summary>
		private readonly DispatcherTimer _pollTimer;
		/// <summary>
		/// Set on the dispatcher when a poll is handed off and cleared by the worker in its finally
		/// block. It is volatile so the next tick on the UI thread sees the worker's write. It is
		/// cleared before the UI update is posted, so a new poll can start while the previous
		/// result is still waiting in the dispatcher queue.
		/// </summary>
		private volatile bool _pollInProgress;
		/// <summary>
		/// Null at start and after Reset, which makes the next poll write every row whatever it
		/// contains. Otherwise it is the baseline that SnapshotEquals compares against.
		/// </summary>
		private ReturnValue _lastSnapshot;   // change detection (see ApplySnapshot)
		/// <summary>
		/// Every poll that returned a snapshot is counted here; _refreshesApplied counts only those
		/// that changed the rows. Both appear in the status bar and Reset zeroes both.
		/// </summary>
		private int _pollsReceived;
		private int _refreshesApplied;
		/// <summary>
		/// Bound as the ListView's ItemsSource, so the order of the AddRow calls is the display
		/// order.
		/// </summary>
		private readonly ObservableCollection<PWStatItem> _stats = new ObservableCollection<PWStatItem>();
		/// <summary>
		/// Ordinal comparison makes the leading spaces part of the key. "  lock held (ms)" under
		/// Include-deps and "    lock held (ms)" under Result stores are two separate rows, and so
		/// are "    save changes (ms)" and "      save changes (ms)".
		/// </summary>
		private readonly Dictionary<string, PWStatItem> _index = new Dictionary<string, PWStatItem>(StringComparer.Ordinal);
		/// <summary>
		/// A settings store scoped to "Stats". It holds the poll interval and the always-poll flag,
		/// and it is also passed to the column manager for the column layout.
		/// </summary>
		private readonly IPWConfigStore _config;
		private PWColumnManager _columns;
		/// <summary>
		/// Milliseconds between ticks. LoadConfig guarantees a value of at least 100.
		/// </summary>
		private int _pollInterval_ms;
		/// <summary>
		/// When true, polling continues while the tab is not visible.
		/// </summary>
		private bool _alwaysPoll;
		/// <summary>
		/// Set as the last step of the constructor. Ticks, posted UI callbacks, SetStat and the
		/// status bar all check it, so nothing touches controls or columns before they exist.
		/// </summary>
		private bool _initialized;
		/// <summary>
		/// Set by OnClose. The worker checks it before the IPC call and again after it, and each
		/// posted callback checks it once more, because a callback queued before the close can
		/// still run after it.
		/// </summary>
		private bool _shutdown;

		public PWStatsControl()
		{
			_config = PWConfigStoreProvider.Create("Stats");
			// Must run before the timer is built, because the timer's interval is taken from the
			// loaded value.
			LoadConfig();

			// Rows, in display order. The Total column holds the server's persisted running totals.
			AddRow("Session start", "When this project-wide server session began (server clock).");
			// Each name here is the exact key that ApplySnapshot later passes to SetRow, leading
			// spaces included. The indentation is the nesting shown in the Name column. If a name
			// is changed here without the matching SetRow call, the row stays blank, because
			// SetRow ignores names it does not know.
			AddRow("Quick fixes applied", "Quick fixes applied from the results list (counted on the client and reported to the server).");
			AddRow("  apply operations", "Apply / Apply All invocations, however many fixes each one carried.");
			AddRow("Editor-link probes", "Polls asking where the results change log stands - one per open editor session tick while the editor link is on.");
			AddRow("  probes answered unchanged", "Of those, the ones answered before the server touched the database: nothing had been reparsed.");
			AddRow("  probes forcing full refresh", "Of those, the ones the change log could not answer with a file list (its history was trimmed past the client's cursor, or an entry could not name its file), so the client dropped everything it had cached. Expect ~0.");
			AddRow("Editor-link fetches", "Per-file fetches of stored fixes behind the squiggles in an open document.");
			AddRow("  fetches answered unchanged", "Of those, the ones whose file had not been reparsed - no fix data was sent. This is what the poll's \"these files did NOT change\" list buys.");
			AddRow("Tasks added", "Total tasks enqueued this session (parses, solution walks, DB ops, …).");
			AddRow("Tasks run", "Total tasks that ran to completion this session.");
			AddRow("Tasks run (ms total)", "Total wall-clock time spent running tasks.");
			AddRow("  avg ms/task", "Average run time per task (total ÷ tasks run).");
			AddRow("  parse procs at normal pri (ms)", "Time child parse processes ran at Normal OS priority (the normal-priority budget). Part of the parse time above, not of every task.");
			AddRow("  parse procs at low pri (ms)", "Time child parse processes ran at BelowNormal OS priority.");
			AddRow("  low→normal promotions", "Times a BelowNormal child parse was promoted to Normal when a priority slot freed up.");
			AddRow("  task exceptions", "Tasks that ended by throwing an exception.");
			AddRow("Queue slot utilization", "Running-task count divided by the concurrency limit, averaged over the time something was actually running - idle time counts for neither side. Below 100% is scheduling headroom that went unused, e.g. while a blocking task drained the running set. Sessions predating this measurement contribute to neither side, so Total covers only the sessions that measured it.");
			AddRow("  slots busy (ms)", "Running-task count integrated over time - one task running for a second is 1000, ten tasks running for a second is 10,000.");
			AddRow("  slot capacity (ms)", "The concurrency limit (Code Inspection cores setting) integrated over the same stretches. The two together are the utilization above.");
			AddRow("Solution updates", "Times the streamed solution/project structure was applied to the database.");
			AddRow("  avg ms/solution update", "Average time to apply one solution update.");
			AddRow("  queue dirty items (ms)", "Of the solution-update time, deciding which items need parsing and queueing them. The rest of the update is importing the projects and their files.");
			AddRow("  waiting for db lock (ms)", "Of the solution-update time, waiting for the database write lock before starting - time other database work held it.");
			AddRow("  load existing rows (ms)", "Of the solution-update time, the pass over every stored project, item and file that resets them before the import.");
			AddRow("  import (ms)", "Of the solution-update time, applying the streamed projects, configurations and files to the database.");
			AddRow("  commit (ms)", "Of the solution-update time, the two database commits - after the import, and after the dependency check.");
			AddRow("  dependency check (ms)", "Of the solution-update time, checking whether the files each clean item includes have changed on disk.");
			AddRow("    dependency files checked", "Included files whose on-disk state that check examined.");
			AddRow("    dirty-file rescans", "Times a changed included file sent the check back over every clean item and all its dependencies, to find which items include it. Each one costs items x dependencies.");
			AddRow("  file lookups", "Resolving a path to its database file row - during the import, and again for every dependency a parse discovers.");
			AddRow("    served from file cache", "Of those, answered from the context's file cache.");
			AddRow("    asked the database", "Of those, that had to query the database. A large share here is what priming the cache with one query up front would remove.");
			AddRow("    file lookups (ms)", "Total time in those lookups, including normalizing each path.");
			AddRow("Solution walks", "Times the package streamed the whole solution structure to the server.");
			AddRow("  walk total (ms)", "Total time spent receiving/applying solution walks.");
			AddRow("  avg ms/walk", "Average time per solution walk.");
			AddRow("  collect files (ms)", "Time spent enumerating project files during walks.");
			AddRow("  build configs (ms)", "Time spent building per-file compilation configurations during walks.");
			AddRow("    project config (ms)", "Of the build-configs time, walking the project (the half that is the same for every file of a project, and is cached).");
			AddRow("    file config (ms)", "Of the build-configs time, reaching each file's own configuration.");
			AddRow("    file properties (ms)", "Of the build-configs time, reading the per-file properties.");
			AddRow("    sanitize includes (ms)", "Of the build-configs time, resolving each configuration's include lists to existing absolute directories. The four do not add up to the total - the remainder is the work around them (IPC conversion, cloning the cached entry).");
			AddRow("    config lookups", "Per-file configuration derivations requested during walks.");
			AddRow("    lookups from cache", "Of those lookups, how many the project-level cache answered without redoing the project half.");
			AddRow("    sanitize calls", "Include lists sanitized during walks - up to three per file.");
			AddRow("    sanitize from cache", "Of those, how many the sanitize memo answered without re-checking every directory on disk. A low share means the per-file include lists keep changing, so each miss stats the whole list again.");
			AddRow("      directories stat'd", "Directories the sanitize misses actually checked on disk.");
			AddRow("      dir stats skipped (cached)", "Directories answered from the directory cache instead. Include lists that differ per file still name the same directories over and over, which is what this collapses.");
			AddRow("    makefile project load (ms)", "Of the file-properties time, evaluating a makefile project's own .vcxproj. Once per project and configuration, not per file.");
			AddRow("    makefile settings (ms)", "Of the file-properties time, reading each file's settings out of that project - the load above included.");
			AddRow("    merge includes (ms)", "Of the file-properties time, merging those per-file settings into the configuration. Grows with the size of the list already collected.");
			AddRow("  item enumeration (ms)", "Of the collect-files time, reading each item's child list - this is what realizes the project's virtual folders.");
			AddRow("  item file probe (ms)", "Of the collect-files time, asking each item for its file path and checking that path on disk.");
			AddRow("  items visited", "Project items the walk touched, across every project. Collect-files time minus build-configs, item enumeration and item probe is the remainder (config dedup and list building).");
			AddRow("  items collected", "Of those, the ones that became project items - the rest are folders, non-source extensions, or paths that are not on disk. Visited staying near collected means a project's files were never handed to the walk at all.");
			AddRow("Clang-Tidy parses", "Files parsed by clang-tidy this session.");
			AddRow("  avg ms/parse", "Average time per clang-tidy parse.");
			AddRow("  child start (ms)", "Of the parse time, launching this item's own child clang process (the first call to it is what spawns it) and taking hold of it. Until that is done the child runs at the server's own OS priority, so this is also parsing that the low-priority setting did not apply to.");
			AddRow("    spawn + clang init (ms)", "Of child start, the call that actually launches the child process and waits for clang to come up on it.");
			AddRow("    acquire process (ms)", "Of child start, resolving the child's process id and setting its OS priority.");
			AddRow("  child setup (ms)", "Of the parse time, composing the compilation options - every include and source path is normalized - and constructing the parser on the child.");
			AddRow("  clang parse (ms)", "Of the parse time, clang actually parsing the file. This is the only part that is compilation work; a big gap between this and the parse total is per-item process overhead.");
			AddRow("  destroy parser (ms)", "Of the parse time, destroying the parser on the child. Expected to be 0: the parser is left for the child process exit to reclaim, since it is stopped immediately afterwards. A pooled child, which outlives the parse, would have to destroy it for real.");
			AddRow("  claim cleanup (ms)", "Of the parse time, fetching the cleaned-up replacements for fixes that need them, which has to happen while the child is still alive.");
			AddRow("  child stop (ms)", "Of the parse time, tearing the child down: asking it to quit, a bounded wait for it to go, and deleting its temp directory.");
			AddRow("    stop instance (ms)", "Of child stop, asking the child to quit.");
			AddRow("    wait for exit (ms)", "Of child stop, the bounded wait for the child process to actually go, so its temp directory can be deleted.");
			AddRow("    delete temp dir (ms)", "Of child stop, deleting the child's temp directory - retried, because clang can still hold a file in it.");
			AddRow("Result stores", "Times a finished parse's results and fixes were written to the database - the \"storing results\" phase of a parse task.");
			AddRow("  result store (ms total)", "Total time storing parse results and fixes to the database.");
			AddRow("  avg ms/result store", "Average time to store one parse's results (includes waiting for the database write lock).");
			AddRow("    lock held (ms)", "Of the result-store time, the part actually holding the database write lock. The rest is waiting to get in. Only this part costs wall clock - it is what other tasks are blocked behind.");
			AddRow("      delete old sketch (ms)", "Of the store hold, deleting the item's previous parse results.");
			AddRow("      save changes (ms)", "Of the store hold, the EF flush that writes the sketch and its fixes.");
			AddRow("    buffer provenance held (ms)", "Recording which editor buffers the stored results reflect - its own write-lock acquisition, made right after the store.");
			AddRow("  debug blob compressions", "Of the stores, how many deflated the parse's debug output (clang-tidy's fixes-YAML export and its console text) on the way into the database. One per store, covering both blobs.");
			AddRow("  compressing (ms total)", "Total time deflating those blobs. Part of the result-store time above, but spent BEFORE the database write lock is taken - so unlike the rest of a store it makes no other parse wait.");
			AddRow("  avg ms/compression", "Average deflate time per store.");
			AddRow("  debug blobs before (MB)", "What that debug output would have taken in the database stored as text. It is the same diagnostics the Fixes table already holds, kept verbatim for the dbBrowser tab, and it used to be nearly the whole database.");
			AddRow("  debug blobs stored (MB)", "What it actually took after deflating.");
			AddRow("  compression ratio", "Before divided by after. Measured 15x over one solution's whole first scan - 1195 MB of debug output down to 78 MB.");
			AddRow("  parse exceptions", "Parses that failed with an exception (crash/timeout counted separately).");
			AddRow("Include-deps updates", "Times a file's include-dependency graph was rewritten after a parse.");
			AddRow("  avg ms/deps update", "Average time to rewrite one file's include dependencies.");
			AddRow("  lock held (ms)", "Of the deps-update time, the part with the database write lock actually held - the work that makes other tasks wait.");
			AddRow("  waiting for lock (ms)", "Of the deps-update time, the part spent queued behind another writer before any work started. Derived as deps-update minus lock-held, so in the Total column any session recorded before these two counters existed contributes its whole deps time here.");
			AddRow("    load dependencies (ms)", "Reading the item's stored include dependencies (and their file rows) that the diff runs against. Part of \"lock held\".");
			AddRow("    dependency file scan (ms)", "Re-stating every dependency's file on disk, so the next solution walk does not see them as changed. Part of \"lock held\".");
			AddRow("      files stat'd", "Dependency files the scan actually stat'd. Counted per dependency edge, so a header included by many items can be counted many times.");
			AddRow("      stats skipped (cached)", "Dependency edges the scan skipped because the file's disk state was already known from an earlier parse. Skipped plus stat'd is the total edge count.");
			AddRow("    save changes (ms)", "Persisting the dependency diff (inserts/removals). Part of \"lock held\".");
			AddRow("Parse task db overhead (sections)", "Database sections of a parse task outside every phase above: marking the item Processing and resolving its configuration on the way in, then clearing or re-queueing it on the way out. Two per task, so this counts sections, not tasks.");
			AddRow("  overhead total (ms)", "Total time in those sections, including waiting for the database write lock.");
			AddRow("  avg ms/section", "Average time per section (not per task).");
			AddRow("  section lock held (ms)", "Of that, the part actually holding the database write lock, summed over both sections. A large gap to the total above means the sections are queueing, not working.");
			AddRow("Database lock acquisitions", "Times the database write lock was taken, from any thread. Most are uncontended, so this is closer to \"how much database traffic\" than to \"how often something waited\".");
			AddRow("  waiting total (ms)", "Total time BLOCKED on the database write lock before any database work started - contention, not database work. Already included in the phase timings above (result store, deps update, db update), so do not add it to them.");
			AddRow("  avg ms/acquisition", "Waiting time divided by acquisitions. Diluted by the uncontended ones - read the total for how much waiting there actually was.");
			AddRow("  held total (ms)", "Time the write lock was HELD, across every acquisition from any thread. Compare it with the scan's elapsed time: if they are close the lock is saturated and the scan is bound by serialized database work, so removing work from any single caller only redistributes the waiting.");
			AddRow("Prewarm passes (first scan)", "Times files were hashed in parallel off the write lock before a first full scan.");
			AddRow("  files hashed", "Total files SHA-256'd by the off-lock prewarm.");
			AddRow("  prewarm total (ms)", "Total time spent in off-lock prewarm hashing.");
			AddRow("Database updates", "Times the database was opened and brought up to date at server " +
				"start - schema migration, late-table backstop, backup rotation, stats session, path " +
				"rebase. Nothing parses until this finishes.");
			AddRow("  avg ms/db update", "Average time to open and upgrade the database.");
			AddRow("Database cleanups", "Mark-and-sweep passes looking for rows no longer in the solution " +
				"- one per solution update, whether or not it found any. What each pass actually removed is in " +
				"the PWLog \"Cleanup: removed ...\" line. The removals themselves are committed by the solution " +
				"update's own save, so they are not in this time.");
			AddRow("  avg ms/cleanup", "Average time per database cleanup pass.");
			AddRow("File-save triggers", "Saves/edits that kicked a dependency walk and re-queued affected files.");
			AddRow("  avg ms/trigger", "Average time to process one file-save trigger.");
			AddRow("  dependent files total", "Total dependent project items found across all save triggers.");
			AddRow("  dependency passes total", "Total breadth-first passes over the dependency graph across all triggers.");
			AddRow("Manual reparses", "Explicit \"reparse\" requests from the results list.");
			AddRow("  avg ms/reparse request", "Average time to process one reparse request (queueing only - the parses themselves are counted as tasks).");
			AddRow("  files requested total", "Total files named across all reparse requests.");
			AddRow("  items queued total", "Project items actually queued by those requests - fewer than the files when an item was already queued or running, more when a header is reparsed through the items that include it.");
			AddRow("Buffer updates", "Unsaved editor-buffer updates that kicked a dependency walk and re-queued affected files.");
			AddRow("  avg ms/buffer update", "Average time to process one editor-buffer update.");
			AddRow("  dependent files total (buffers)", "Total dependent project items found across all buffer updates.");
			AddRow("  dependency passes total (buffers)", "Total breadth-first passes over the dependency graph across all buffer updates.");
			AddRow("Fan-out questions raised", "Header fan-outs over the threshold parked as a question for " +
				"the user (policy=Ask).");
			AddRow("Fan-out answers", "Fan-out questions answered by the user (reparse-now / ignore).");
			AddRow("  avg ms/answer", "Average time to process one fan-out answer.");
			AddRow("  items re-queued", "Project items re-queued for reparse by fan-out answers.");
			// The startup-scan rows describe the current load only. ApplySnapshot passes null as
			// their total, so their Total cell stays empty.
			AddRow("Startup scan", "Whether this solution load was a first scan (empty database - " +
				"everything parsed) or a startup catch-up (only what changed since the last load). " +
				"\"Interrupted\" means you started working before it finished, so the figures below are " +
				"a partial reading, not what the scan cost.");
			AddRow("  items parsed", "Item parses between the first solution update and the queue going " +
				"quiet. Items, not files - a header compiled by N projects is N items.");
			AddRow("  elapsed", "Wall-clock from the first solution update to the queue going quiet. Stops " +
				"counting once you start working (first save / edit / reparse), so edits made during the " +
				"scan are excluded from later loads but not from this one.");
			AddRow("  slot utilization", "The row above, but for this scan window alone - the one worth watching on a first scan: it says whether the concurrency setting was actually used. Measured over the part of the window with something running, NOT over the elapsed time above: the queue goes idle between solution batches and those gaps count for neither.");
			AddRow("  first scan (recorded)", "What this solution+build target's very first scan cost, kept in the database so it is still readable long afterwards.");
			// The queue rows are live depths rather than accumulated counters. ApplySnapshot sets
			// them without a total, so their Total cell is cleared on every refresh.
			AddRow("Queue: running", "Tasks currently executing.");
			AddRow("Queue: pending control", "Tasks waiting in the Control (LIFO) bucket - editor-state reconciles (buffer updates, save checks) that run ahead of the parses they queue.");
			AddRow("Queue: pending top", "Tasks waiting in the Top (LIFO) bucket - e.g. parses of just-saved or just-edited files.");
			AddRow("Queue: pending high", "Tasks waiting in the High bucket - e.g. solution bootstrap.");
			AddRow("Queue: pending normal", "Tasks waiting in the Normal bucket - routine parses.");
			AddRow("Queue: pending low", "Tasks waiting in the Low bucket - background/backlog parses.");
			AddRow("Queue: pending total", "All tasks waiting across every priority bucket.");

			// The timer is created before InitializeComponent, but it cannot tick until Start at
			// the end of the constructor.
			_pollTimer = new DispatcherTimer(DispatcherPriority.Background);
			_pollTimer.Tick += OnPollTimerTick;
			_pollTimer.Interval = TimeSpan.FromMilliseconds(_pollInterval_ms);

			// Creates the named elements that the following lines use (statsListView, the three
			// GridView columns, the status text). None of those lines can be moved above this
			// call.
			InitializeComponent();

			this.statsListView.ItemsSource = _stats;
			PWScrollMemory.Remember(this, this.statsListView);

			// Each definition is keyed by Name for the settings store, and only the Name column is
			// flagged Required. LoadConfig then applies the saved layout from _config to the list
			// view.
			_columns = new PWColumnManager(new[]
			{
				new PWColumnDef { Name = "Name",  Header = "Name",    DefaultWidth = 200, Column = this.colStatName,  Required = true },
				new PWColumnDef { Name = "Value", Header = "Session", DefaultWidth = 210, Column = this.colStatValue },
				new PWColumnDef { Name = "Total", Header = "Total",   DefaultWidth = 210, Column = this.colStatTotal },
			}, _config, this.statsListView);
			_columns.LoadConfig();

			// The flag is set only after every control and the column manager exist. The timer
			// starts after it, and a DispatcherTimer's first tick comes one interval later, so
			// until then the rows hold whatever a new PWStatItem starts with.
			_initialized = true;
			_pollTimer.Start();
		}

		/// <summary>Read the persisted settings into the live fields.</summary>
		private void LoadConfig()
		{
			// Floor of 100 ms on the poll interval.
			_pollInterval_ms = Math.Max(100, _config.GetInt("PollInterval_ms", 1000));
			// Any nonzero stored value turns always-poll on.
			_alwaysPoll = _config.GetInt("AlwaysPoll", 0) != 0;
		}

		/// <summary>Persist the live settings when the tool window closes.</summary>
		private void SaveConfig()
		{
			// Writes back the clamped interval, so a stored value below 100 is replaced by 100 on
			// close.
			_config.SetInt("PollInterval_ms", _pollInterval_ms);
			_config.SetInt("AlwaysPoll", _alwaysPoll ? 1 : 0);
			// The call is skipped if the column manager was never created.
			_columns?.SaveConfig();
		}

		public void OnClose()
		{
			// The flag is raised before the timer stops, so a poll already on a worker thread, or
			// a callback already queued, can see it and skip the UI update.
			_shutdown = true;
			_pollTimer.Stop();
			SaveConfig();
		}

		/// <summary>Re-parents this tab's status-readout TextBlock out of the host Border, for the host to move elsewhere. WPF elements only have one visual parent at a time, so the element has to be detached from <c>statusBarHost</c> before it is handed over.</summary>
		public FrameworkElement DetachStatusBarContent()
		{
			return PWStatusBar.DetachContent(statusBarHost, txtStatsStatus);
		}

		private void OnPollTimerTick(object sender, EventArgs e)
		{
			// Shutdown first - the server may already be gone; the poll would throw or block.
			if (_shutdown || !_initialized) return;

			// Hidden tab: pause polling unless always-poll is set.
			if (!_alwaysPoll && !IsVisible) return;

			// IPC round-trip; running it on the dispatcher would freeze the tab UI.
			// _pollInProgress drops ticks while one is outstanding instead of stacking calls.
			if (_pollInProgress) return;
			// Ticks run only on the dispatcher, so checking and setting the flag here cannot race
			// with another tick. The only other writer is the worker that clears it.
			_pollInProgress = true;

			// The whole IPC exchange runs on a pool thread. Only the locals result and errorMsg
			// carry its outcome back into the posted callback.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				// Stays null when shutdown has begun or the server is not running. UpdateStatusBar
				// shows a null result with no error as "Server not running".
				ReturnValue result = null;
				string errorMsg = null;
				// Any exception from the IPC is turned into a message instead of escaping. An
				// unhandled exception on a pool thread would end the process.
				try
				{
					if (!_shutdown && PWServer_client.IsServerRunning())
						result = PWServer_client.GetStats();
				}
				catch (Exception ex) { errorMsg = ex.Message; }
				finally { _pollInProgress = false; }

				// A second shutdown check after the call, because OnClose may have run while the
				// IPC was blocked.
				if (_shutdown) return;
				// Posted at Background priority, the same as the timer, so the row updates also
				// yield to input.
				Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					try
					{
						// Checked again inside the callback, because OnClose can run between the
						// post and its execution.
						if (_shutdown || !_initialized) return;
						if (result != null)
						{
							// When the server's figures do not move, polls keep increasing while
							// refreshes do not. For example, five polls of an idle server show
							// Polls 5 and Refreshes 1: the first poll has no baseline and is
							// applied, and the next four match it.
							_pollsReceived++;
							if (ApplySnapshot(result)) _refreshesApplied++;
						}
						// The status bar is updated on every poll, even when the rows are
						// unchanged, so its clock shows the time of the last successful poll.
						UpdateStatusBar(result, errorMsg);
					}
					catch (Exception ex)
					{
						// The exception is traced and dropped instead of escaping into the
						// dispatcher. A bad snapshot therefore costs one refresh and later ticks
						// keep polling.
						Trace.WriteLine("VA: [PWStats] UI update failed: " + ex.Message);
					}
				}));
			});
		}

		// ------------------------------------------------------------------
		//  Snapshot -> rows
		// ------------------------------------------------------------------

		/// <summary>Apply a snapshot to the rows, but only when it differs from the last one
		/// applied. Returns whether the rows were written.</summary>
		private bool ApplySnapshot(ReturnValue s)
		{
			// When the snapshot matches the baseline, this returns false without writing any row.
			// The caller's Refreshes count therefore grows only when rows were actually written.
			if (_lastSnapshot != null && SnapshotEquals(_lastSnapshot, s))
				return false;
			// The new snapshot becomes the baseline before any row is written.
			_lastSnapshot = s;

			// The Total cell of this row shows when the running totals began rather than a number.
			SetRow("Session start",               FormatSessionStart(s.SessionStart),
				"since " + FormatSessionStart(s.TotalsSince));
			SetRow("Quick fixes applied",         s.AppliedFixesCnt,        s.TotalAppliedFixesCnt);
			SetRow("  apply operations",          s.ApplyFixesCnt,          s.TotalApplyFixesCnt);
			SetRow("Editor-link probes",          s.EditorLinkProbesCnt,    s.TotalEditorLinkProbesCnt);
			SetRow("  probes answered unchanged", s.EditorLinkProbesUnchangedCnt, s.TotalEditorLinkProbesUnchangedCnt);
			SetRow("  probes forcing full refresh", s.EditorLinkFullRefetchCnt, s.TotalEditorLinkFullRefetchCnt);
			SetRow("Editor-link fetches",         s.EditorLinkFetchesCnt,   s.TotalEditorLinkFetchesCnt);
			SetRow("  fetches answered unchanged", s.EditorLinkFetchesUnchangedCnt, s.TotalEditorLinkFetchesUnchangedCnt);

			SetRow("Tasks added",                 s.AddedTasksCnt,          s.TotalAddedTasksCnt);
			SetRow("Tasks run",                   s.RunTasksCnt,            s.TotalRunTasksCnt);
			SetRow("Tasks run (ms total)",        s.RunTasks_ms,            s.TotalRunTasks_ms);
			// AvgMs returns null for a zero count, so the cell goes blank instead of dividing by
			// zero. Worked example: 3,000 ms over 4 tasks is 750, shown as "750.0 ms avg". 6,000
			// ms over 4 tasks is 1,500, which is at least 1000, so it is shown as "1.5 s avg".
			SetRow("  avg ms/task",               AvgMs(s.RunTasks_ms, s.RunTasksCnt), AvgMs(s.TotalRunTasks_ms, s.TotalRunTasksCnt));
			SetRow("  parse procs at normal pri (ms)", s.RunTasksNormalPri_ms, s.TotalRunTasksNormalPri_ms);
			SetRow("  parse procs at low pri (ms)", s.RunTasksLowPri_ms,     s.TotalRunTasksLowPri_ms);
			SetRow("  low→normal promotions",     s.RunTasksLowToNormalPriCnt, s.TotalRunTasksLowToNormalPriCnt);
			SetRow("  task exceptions",           s.RunTasksExceptionsCnt,  s.TotalRunTasksExceptionsCnt);
			// Busy is divided by capacity, so 7,500 busy over 10,000 capacity shows "75.0%". A
			// capacity of 0 gives null and a blank cell.
			SetRow("Queue slot utilization",      Pct(s.QueueSlotsBusy_ms, s.QueueSlotsCap_ms, "0.0"),
			                                       Pct(s.TotalQueueSlotsBusy_ms, s.TotalQueueSlotsCap_ms, "0.0"));
			SetRow("  slots busy (ms)",           s.QueueSlotsBusy_ms,      s.TotalQueueSlotsBusy_ms);
			SetRow("  slot capacity (ms)",        s.QueueSlotsCap_ms,       s.TotalQueueSlotsCap_ms);
			SetRow("Solution updates",            s.SolutionUpdateCnt,      s.TotalSolutionUpdateCnt);
			SetRow("  avg ms/solution update",    AvgMs(s.SolutionUpdate_ms, s.SolutionUpdateCnt), AvgMs(s.TotalSolutionUpdate_ms, s.TotalSolutionUpdateCnt));
			SetRow("  queue dirty items (ms)",    s.SolutionUpdateQueueDirty_ms, s.TotalSolutionUpdateQueueDirty_ms);
			SetRow("  waiting for db lock (ms)",  s.SolutionUpdateLockWait_ms, s.TotalSolutionUpdateLockWait_ms);
			SetRow("  load existing rows (ms)",   s.SolutionUpdateLoad_ms,  s.TotalSolutionUpdateLoad_ms);
			SetRow("  import (ms)",               s.SolutionUpdateImport_ms, s.TotalSolutionUpdateImport_ms);
			SetRow("  commit (ms)",               s.SolutionUpdateSave_ms,  s.TotalSolutionUpdateSave_ms);
			SetRow("  dependency check (ms)",     s.SolutionUpdateDepCheck_ms, s.TotalSolutionUpdateDepCheck_ms);
			SetRow("    dependency files checked", s.SolutionUpdateDepFileChecks, s.TotalSolutionUpdateDepFileChecks);
			SetRow("    dirty-file rescans",      s.SolutionUpdateDepPropagations, s.TotalSolutionUpdateDepPropagations);
			SetRow("  file lookups",              s.GetOrAddFileCnt,        s.TotalGetOrAddFileCnt);
			SetRow("    served from file cache",  s.GetOrAddFileCached,     s.TotalGetOrAddFileCached);
			SetRow("    asked the database",      s.GetOrAddFileQueried,    s.TotalGetOrAddFileQueried);
			SetRow("    file lookups (ms)",       s.GetOrAddFile_ms,        s.TotalGetOrAddFile_ms);

			SetRow("Solution walks",              s.SolutionWalkCnt,        s.TotalSolutionWalkCnt);
			SetRow("  walk total (ms)",           s.SolutionWalk_ms,        s.TotalSolutionWalk_ms);
			SetRow("  avg ms/walk",               AvgMs(s.SolutionWalk_ms, s.SolutionWalkCnt), AvgMs(s.TotalSolutionWalk_ms, s.TotalSolutionWalkCnt));
			SetRow("  collect files (ms)",        s.SolutionWalkCollectFiles_ms, s.TotalSolutionWalkCollectFiles_ms);
			SetRow("  build configs (ms)",        s.SolutionWalkBuildConfigs_ms, s.TotalSolutionWalkBuildConfigs_ms);
			SetRow("    project config (ms)",     s.SolutionWalkProjectCfg_ms, s.TotalSolutionWalkProjectCfg_ms);
			SetRow("    file config (ms)",        s.SolutionWalkFileCfg_ms, s.TotalSolutionWalkFileCfg_ms);
			SetRow("    file properties (ms)",    s.SolutionWalkFileProps_ms, s.TotalSolutionWalkFileProps_ms);
			SetRow("    sanitize includes (ms)",  s.SolutionWalkSanitize_ms, s.TotalSolutionWalkSanitize_ms);
			SetRow("    config lookups",          s.SolutionWalkCfgCalls,   s.TotalSolutionWalkCfgCalls);
			SetRow("    lookups from cache",      s.SolutionWalkCfgCacheHits, s.TotalSolutionWalkCfgCacheHits);
			SetRow("    sanitize calls",          s.SolutionWalkSanitizeCalls, s.TotalSolutionWalkSanitizeCalls);
			SetRow("    sanitize from cache",     s.SolutionWalkSanitizeCacheHits, s.TotalSolutionWalkSanitizeCacheHits);
			SetRow("      directories stat'd",    s.SolutionWalkDirStats,   s.TotalSolutionWalkDirStats);
			SetRow("      dir stats skipped (cached)", s.SolutionWalkDirStatsSkipped, s.TotalSolutionWalkDirStatsSkipped);
			SetRow("    makefile project load (ms)", s.SolutionWalkMakefileLoad_ms, s.TotalSolutionWalkMakefileLoad_ms);
			SetRow("    makefile settings (ms)",  s.SolutionWalkMakefileSettings_ms, s.TotalSolutionWalkMakefileSettings_ms);
			SetRow("    merge includes (ms)",     s.SolutionWalkAppendIncludes_ms, s.TotalSolutionWalkAppendIncludes_ms);
			SetRow("  item enumeration (ms)",     s.SolutionWalkItemEnum_ms, s.TotalSolutionWalkItemEnum_ms);
			SetRow("  item file probe (ms)",      s.SolutionWalkItemProbe_ms, s.TotalSolutionWalkItemProbe_ms);
			SetRow("  items visited",             s.SolutionWalkItemsVisited, s.TotalSolutionWalkItemsVisited);
			SetRow("  items collected",           s.SolutionWalkItemsCollected, s.TotalSolutionWalkItemsCollected);

			SetRow("Clang-Tidy parses",           s.ClangTidyParseCnt,      s.TotalClangTidyParseCnt);
			SetRow("  avg ms/parse",              AvgMs(s.ClangTidyParse_ms, s.ClangTidyParseCnt), AvgMs(s.TotalClangTidyParse_ms, s.TotalClangTidyParseCnt));
			SetRow("  child start (ms)",          s.ClangTidyChildStart_ms, s.TotalClangTidyChildStart_ms);
			SetRow("    spawn + clang init (ms)", s.ClangTidyChildSpawn_ms, s.TotalClangTidyChildSpawn_ms);
			SetRow("    acquire process (ms)",    s.ClangTidyChildAcquire_ms, s.TotalClangTidyChildAcquire_ms);
			SetRow("  child setup (ms)",          s.ClangTidyChildSetup_ms, s.TotalClangTidyChildSetup_ms);
			SetRow("  clang parse (ms)",          s.ClangTidyChildParse_ms, s.TotalClangTidyChildParse_ms);
			SetRow("  destroy parser (ms)",       s.ClangTidyParserDestroy_ms, s.TotalClangTidyParserDestroy_ms);
			SetRow("  claim cleanup (ms)",        s.ClangTidyClaimCleanup_ms, s.TotalClangTidyClaimCleanup_ms);
			SetRow("  child stop (ms)",           s.ClangTidyChildStop_ms,  s.TotalClangTidyChildStop_ms);
			SetRow("    stop instance (ms)",      s.ClangTidyStopInstance_ms, s.TotalClangTidyStopInstance_ms);
			SetRow("    wait for exit (ms)",      s.ClangTidyWaitExit_ms,   s.TotalClangTidyWaitExit_ms);
			SetRow("    delete temp dir (ms)",    s.ClangTidyDeleteTemp_ms, s.TotalClangTidyDeleteTemp_ms);
			SetRow("Result stores",               s.ClangTidyResultStoreCnt, s.TotalClangTidyResultStoreCnt);
			SetRow("  result store (ms total)",   s.ClangTidyResultStore_ms, s.TotalClangTidyResultStore_ms);
			SetRow("  avg ms/result store",       AvgMs(s.ClangTidyResultStore_ms, s.ClangTidyResultStoreCnt), AvgMs(s.TotalClangTidyResultStore_ms, s.TotalClangTidyResultStoreCnt));
			SetRow("    lock held (ms)",          s.ClangTidyStoreHold_ms,  s.TotalClangTidyStoreHold_ms);
			SetRow("      delete old sketch (ms)", s.ClangTidyStoreDelete_ms, s.TotalClangTidyStoreDelete_ms);
			SetRow("      save changes (ms)",     s.ClangTidyStoreSave_ms,  s.TotalClangTidyStoreSave_ms);
			SetRow("    buffer provenance held (ms)", s.BufferProvenanceHold_ms, s.TotalBufferProvenanceHold_ms);
			SetRow("  debug blob compressions",   s.DebugCompressCnt,       s.TotalDebugCompressCnt);
			SetRow("  compressing (ms total)",    s.DebugCompress_ms,       s.TotalDebugCompress_ms);
			SetRow("  avg ms/compression",        AvgMs(s.DebugCompress_ms, s.DebugCompressCnt), AvgMs(s.TotalDebugCompress_ms, s.TotalDebugCompressCnt));
			// Bytes are divided by 1,048,576, so 2,097,152 bytes shows "2.0 MB".
			SetRow("  debug blobs before (MB)",   Mb(s.DebugCompressBytesIn),  Mb(s.TotalDebugCompressBytesIn));
			SetRow("  debug blobs stored (MB)",   Mb(s.DebugCompressBytesOut), Mb(s.TotalDebugCompressBytesOut));
			// Before divided by after: 3,000 bytes in and 200 out shows "15.0x". Zero bytes out
			// gives null and a blank cell.
			SetRow("  compression ratio",         Ratio(s.DebugCompressBytesIn, s.DebugCompressBytesOut),
			                                       Ratio(s.TotalDebugCompressBytesIn, s.TotalDebugCompressBytesOut));
			SetRow("  parse exceptions",          s.ClangTidyParseExceptionsCnt, s.TotalClangTidyParseExceptionsCnt);

			SetRow("Include-deps updates",        s.IncludeDepsUpdateCnt,   s.TotalIncludeDepsUpdateCnt);
			SetRow("  avg ms/deps update",        AvgMs(s.IncludeDepsUpdate_ms, s.IncludeDepsUpdateCnt), AvgMs(s.TotalIncludeDepsUpdate_ms, s.TotalIncludeDepsUpdateCnt));
			SetRow("  lock held (ms)",            s.IncludeDepsHold_ms,     s.TotalIncludeDepsHold_ms);
			// Derived, not raw: deps-update time minus lock-held time.
			SetRow("  waiting for lock (ms)",     s.IncludeDepsUpdate_ms - s.IncludeDepsHold_ms,
			                                       s.TotalIncludeDepsUpdate_ms - s.TotalIncludeDepsHold_ms);
			SetRow("    load dependencies (ms)",  s.IncludeDepsLoad_ms,     s.TotalIncludeDepsLoad_ms);
			SetRow("    dependency file scan (ms)", s.IncludeDepsScan_ms,   s.TotalIncludeDepsScan_ms);
			SetRow("      files stat'd",          s.IncludeDepsScanStatCnt, s.TotalIncludeDepsScanStatCnt);
			SetRow("      stats skipped (cached)", s.IncludeDepsScanSkipCnt, s.TotalIncludeDepsScanSkipCnt);
			SetRow("    save changes (ms)",       s.IncludeDepsSave_ms,     s.TotalIncludeDepsSave_ms);

			SetRow("Parse task db overhead (sections)", s.ParseTaskOverheadCnt, s.TotalParseTaskOverheadCnt);
			SetRow("  overhead total (ms)",        s.ParseTaskOverhead_ms,   s.TotalParseTaskOverhead_ms);
			SetRow("  avg ms/section",             AvgMs(s.ParseTaskOverhead_ms, s.ParseTaskOverheadCnt), AvgMs(s.TotalParseTaskOverhead_ms, s.TotalParseTaskOverheadCnt));
			SetRow("  section lock held (ms)",     s.ParseTaskOverheadHold_ms, s.TotalParseTaskOverheadHold_ms);
			SetRow("Database lock acquisitions",  s.DbWriteLockWaitCnt,     s.TotalDbWriteLockWaitCnt);
			SetRow("  waiting total (ms)",         s.DbWriteLockWait_ms,     s.TotalDbWriteLockWait_ms);
			SetRow("  avg ms/acquisition",         AvgMs(s.DbWriteLockWait_ms, s.DbWriteLockWaitCnt), AvgMs(s.TotalDbWriteLockWait_ms, s.TotalDbWriteLockWaitCnt));
			SetRow("  held total (ms)",            s.DbWriteLockHeld_ms,     s.TotalDbWriteLockHeld_ms);

			SetRow("Prewarm passes (first scan)", s.PrewarmCnt,             s.TotalPrewarmCnt);
			SetRow("  files hashed",              s.PrewarmFilesCnt,        s.TotalPrewarmFilesCnt);
			SetRow("  prewarm total (ms)",        s.Prewarm_ms,             s.TotalPrewarm_ms);

			SetRow("Database updates",           s.DatabaseUpdateCnt,      s.TotalDatabaseUpdateCnt);
			SetRow("  avg ms/db update",         AvgMs(s.DatabaseUpdate_ms, s.DatabaseUpdateCnt), AvgMs(s.TotalDatabaseUpdate_ms, s.TotalDatabaseUpdateCnt));
			SetRow("Database cleanups",           s.DatabaseCleanupCnt,     s.TotalDatabaseCleanupCnt);
			SetRow("  avg ms/cleanup",           AvgMs(s.DatabaseCleanup_ms, s.DatabaseCleanupCnt), AvgMs(s.TotalDatabaseCleanup_ms, s.TotalDatabaseCleanupCnt));
			SetRow("File-save triggers",          s.FileSaveTriggerCnt,     s.TotalFileSaveTriggerCnt);
			SetRow("  avg ms/trigger",            AvgMs(s.FileSaveTrigger_ms, s.FileSaveTriggerCnt), AvgMs(s.TotalFileSaveTrigger_ms, s.TotalFileSaveTriggerCnt));
			SetRow("  dependent files total",     s.FileSaveTriggerDependentFilesCnt, s.TotalFileSaveTriggerDependentFilesCnt);
			SetRow("  dependency passes total",   s.FileSaveTriggerDependencyPassesCnt, s.TotalFileSaveTriggerDependencyPassesCnt);
			SetRow("Manual reparses",             s.ManualReparseCnt,       s.TotalManualReparseCnt);
			SetRow("  avg ms/reparse request",    AvgMs(s.ManualReparse_ms, s.ManualReparseCnt), AvgMs(s.TotalManualReparse_ms, s.TotalManualReparseCnt));
			SetRow("  files requested total",     s.ManualReparseFilesCnt,  s.TotalManualReparseFilesCnt);
			SetRow("  items queued total",        s.ManualReparseQueuedItemsCnt, s.TotalManualReparseQueuedItemsCnt);
			SetRow("Buffer updates",              s.BufferUpdateCnt,        s.TotalBufferUpdateCnt);
			SetRow("  avg ms/buffer update",      AvgMs(s.BufferUpdate_ms, s.BufferUpdateCnt), AvgMs(s.TotalBufferUpdate_ms, s.TotalBufferUpdateCnt));
			SetRow("  dependent files total (buffers)", s.BufferUpdateDependentFilesCnt, s.TotalBufferUpdateDependentFilesCnt);
			SetRow("  dependency passes total (buffers)", s.BufferUpdateDependencyPassesCnt, s.TotalBufferUpdateDependencyPassesCnt);
			SetRow("Fan-out questions raised",    s.FanoutRaisedCnt,        s.TotalFanoutRaisedCnt);
			SetRow("Fan-out answers",             s.FanoutAnswerCnt,        s.TotalFanoutAnswerCnt);
			SetRow("  avg ms/answer",             AvgMs(s.FanoutAnswer_ms, s.FanoutAnswerCnt), AvgMs(s.TotalFanoutAnswer_ms, s.TotalFanoutAnswerCnt));
			SetRow("  items re-queued",           s.FanoutQueuedItemsCnt,   s.TotalFanoutQueuedItemsCnt);

			// A null or empty scan kind means no startup scan has begun, and the row shows "-".
			var scanStarted = !string.IsNullOrEmpty(s.StartupScanKind);
			// "In progress" applies only while no result exists yet. Once the result exists, a
			// partial scan is marked " (interrupted)", and a complete one gets no suffix.
			var scanSuffix  = s.StartupScanInProgress && !s.StartupScanHasResult ? " (in progress)"
					: s.StartupScanPartial ? " (interrupted)" : "";
			SetRow("Startup scan",                scanStarted ? s.StartupScanKind + scanSuffix : "-", null);
			// Items and elapsed time stay "-" until the server reports a result, even while the
			// scan is running.
			SetRow("  items parsed",              s.StartupScanHasResult ? s.StartupScanItems.ToString("N0") : "-", null);
			SetRow("  elapsed",                   s.StartupScanHasResult ? FormatDuration(s.StartupScan_ms) : "-", null);
			// Pct returns null when the scan's capacity is 0, and the "-" replaces it so the cell
			// matches the other scan rows.
			SetRow("  slot utilization",          Pct(s.StartupScanSlotsBusy_ms, s.StartupScanSlotsCap_ms, "0.0") ?? "-", null);
			SetRow("  first scan (recorded)",     FormatFirstScan(s), null);
			// No total is given, so the counter overload passes null and clears the Total cell.
			SetRow("Queue: running",              s.QueueRunning);
			SetRow("Queue: pending control",      s.QueuePendingControl);
			SetRow("Queue: pending top",          s.QueuePendingTop);
			SetRow("Queue: pending high",         s.QueuePendingHigh);
			SetRow("Queue: pending normal",       s.QueuePendingNormal);
			SetRow("Queue: pending low",          s.QueuePendingLow);
			// The total is computed here as the sum of the five pending buckets. Running tasks are
			// not part of it.
			SetRow("Queue: pending total",
				s.QueuePendingControl + s.QueuePendingTop + s.QueuePendingHigh
				+ s.QueuePendingNormal + s.QueuePendingLow);
			return true;
		}

		/// <summary>Two snapshots are equal when none of the session counters, scan figures or
		/// queue depths has moved.</summary>
		private static bool SnapshotEquals(ReturnValue a, ReturnValue b)
		{
			// Only the fields listed here count as a change. TotalsSince and the Total* fields are
			// not compared. A new session field shown in ApplySnapshot needs its own line here, or
			// a change in that field alone will not refresh the rows.
			return a.SessionStart == b.SessionStart
				&& a.AddedTasksCnt == b.AddedTasksCnt
				&& a.RunTasksCnt == b.RunTasksCnt
				&& a.RunTasks_ms == b.RunTasks_ms
				&& a.RunTasksNormalPri_ms == b.RunTasksNormalPri_ms
				&& a.RunTasksLowPri_ms == b.RunTasksLowPri_ms
				&& a.RunTasksLowToNormalPriCnt == b.RunTasksLowToNormalPriCnt
				&& a.RunTasksExceptionsCnt == b.RunTasksExceptionsCnt
				&& a.QueueSlotsBusy_ms == b.QueueSlotsBusy_ms
				&& a.QueueSlotsCap_ms == b.QueueSlotsCap_ms
				&& a.SolutionUpdateCnt == b.SolutionUpdateCnt
				&& a.SolutionUpdate_ms == b.SolutionUpdate_ms
				&& a.SolutionUpdateQueueDirty_ms == b.SolutionUpdateQueueDirty_ms
				&& a.SolutionUpdateLockWait_ms == b.SolutionUpdateLockWait_ms
				&& a.SolutionUpdateLoad_ms == b.SolutionUpdateLoad_ms
				&& a.SolutionUpdateImport_ms == b.SolutionUpdateImport_ms
				&& a.SolutionUpdateSave_ms == b.SolutionUpdateSave_ms
				&& a.SolutionUpdateDepCheck_ms == b.SolutionUpdateDepCheck_ms
				&& a.SolutionUpdateDepFileChecks == b.SolutionUpdateDepFileChecks
				&& a.SolutionUpdateDepPropagations == b.SolutionUpdateDepPropagations
				&& a.GetOrAddFileCnt == b.GetOrAddFileCnt
				&& a.GetOrAddFileCached == b.GetOrAddFileCached
				&& a.GetOrAddFileQueried == b.GetOrAddFileQueried
				&& a.GetOrAddFile_ms == b.GetOrAddFile_ms
				&& a.SolutionWalkCnt == b.SolutionWalkCnt
				&& a.SolutionWalk_ms == b.SolutionWalk_ms
				&& a.SolutionWalkCollectFiles_ms == b.SolutionWalkCollectFiles_ms
				&& a.SolutionWalkBuildConfigs_ms == b.SolutionWalkBuildConfigs_ms
				&& a.SolutionWalkCfgCalls == b.SolutionWalkCfgCalls
				&& a.SolutionWalkCfgCacheHits == b.SolutionWalkCfgCacheHits
				&& a.SolutionWalkProjectCfg_ms == b.SolutionWalkProjectCfg_ms
				&& a.SolutionWalkFileCfg_ms == b.SolutionWalkFileCfg_ms
				&& a.SolutionWalkFileProps_ms == b.SolutionWalkFileProps_ms
				&& a.SolutionWalkSanitizeCalls == b.SolutionWalkSanitizeCalls
				&& a.SolutionWalkSanitizeCacheHits == b.SolutionWalkSanitizeCacheHits
				&& a.SolutionWalkSanitize_ms == b.SolutionWalkSanitize_ms
				&& a.SolutionWalkDirStats == b.SolutionWalkDirStats
				&& a.SolutionWalkDirStatsSkipped == b.SolutionWalkDirStatsSkipped
				&& a.SolutionWalkMakefileLoad_ms == b.SolutionWalkMakefileLoad_ms
				&& a.SolutionWalkMakefileSettings_ms == b.SolutionWalkMakefileSettings_ms
				&& a.SolutionWalkAppendIncludes_ms == b.SolutionWalkAppendIncludes_ms
				&& a.SolutionWalkItemsVisited == b.SolutionWalkItemsVisited
				&& a.SolutionWalkItemsCollected == b.SolutionWalkItemsCollected
				&& a.SolutionWalkItemEnum_ms == b.SolutionWalkItemEnum_ms
				&& a.SolutionWalkItemProbe_ms == b.SolutionWalkItemProbe_ms
				&& a.ClangTidyParseCnt == b.ClangTidyParseCnt
				&& a.ClangTidyParse_ms == b.ClangTidyParse_ms
				&& a.ClangTidyChildStart_ms == b.ClangTidyChildStart_ms
				&& a.ClangTidyChildSetup_ms == b.ClangTidyChildSetup_ms
				&& a.ClangTidyChildParse_ms == b.ClangTidyChildParse_ms
				&& a.ClangTidyChildStop_ms == b.ClangTidyChildStop_ms
				&& a.ClangTidyChildSpawn_ms == b.ClangTidyChildSpawn_ms
				&& a.ClangTidyChildAcquire_ms == b.ClangTidyChildAcquire_ms
				&& a.ClangTidyParserDestroy_ms == b.ClangTidyParserDestroy_ms
				&& a.ClangTidyClaimCleanup_ms == b.ClangTidyClaimCleanup_ms
				&& a.ClangTidyStopInstance_ms == b.ClangTidyStopInstance_ms
				&& a.ClangTidyWaitExit_ms == b.ClangTidyWaitExit_ms
				&& a.ClangTidyDeleteTemp_ms == b.ClangTidyDeleteTemp_ms
				&& a.ClangTidyResultStoreCnt == b.ClangTidyResultStoreCnt
				&& a.ClangTidyResultStore_ms == b.ClangTidyResultStore_ms
				&& a.DebugCompressCnt == b.DebugCompressCnt
				&& a.DebugCompress_ms == b.DebugCompress_ms
				&& a.DebugCompressBytesIn == b.DebugCompressBytesIn
				&& a.DebugCompressBytesOut == b.DebugCompressBytesOut
				&& a.ClangTidyParseExceptionsCnt == b.ClangTidyParseExceptionsCnt
				&& a.ParseTaskOverheadCnt == b.ParseTaskOverheadCnt
				&& a.ParseTaskOverhead_ms == b.ParseTaskOverhead_ms
				&& a.IncludeDepsUpdateCnt == b.IncludeDepsUpdateCnt
				&& a.IncludeDepsUpdate_ms == b.IncludeDepsUpdate_ms
				&& a.IncludeDepsHold_ms == b.IncludeDepsHold_ms
				&& a.IncludeDepsLoad_ms == b.IncludeDepsLoad_ms
				&& a.IncludeDepsScan_ms == b.IncludeDepsScan_ms
				&& a.IncludeDepsSave_ms == b.IncludeDepsSave_ms
				&& a.IncludeDepsScanStatCnt == b.IncludeDepsScanStatCnt
				&& a.IncludeDepsScanSkipCnt == b.IncludeDepsScanSkipCnt
				&& a.DbWriteLockWaitCnt == b.DbWriteLockWaitCnt
				&& a.DbWriteLockWait_ms == b.DbWriteLockWait_ms
				&& a.DbWriteLockHeld_ms == b.DbWriteLockHeld_ms
				&& a.ClangTidyStoreHold_ms == b.ClangTidyStoreHold_ms
				&& a.ClangTidyStoreDelete_ms == b.ClangTidyStoreDelete_ms
				&& a.ClangTidyStoreSave_ms == b.ClangTidyStoreSave_ms
				&& a.BufferProvenanceHold_ms == b.BufferProvenanceHold_ms
				&& a.ParseTaskOverheadHold_ms == b.ParseTaskOverheadHold_ms
				&& a.PrewarmCnt == b.PrewarmCnt
				&& a.PrewarmFilesCnt == b.PrewarmFilesCnt
				&& a.Prewarm_ms == b.Prewarm_ms
				&& a.DatabaseUpdateCnt == b.DatabaseUpdateCnt
				&& a.DatabaseUpdate_ms == b.DatabaseUpdate_ms
				&& a.DatabaseCleanupCnt == b.DatabaseCleanupCnt
				&& a.DatabaseCleanup_ms == b.DatabaseCleanup_ms
				&& a.FileSaveTriggerCnt == b.FileSaveTriggerCnt
				&& a.FileSaveTrigger_ms == b.FileSaveTrigger_ms
				&& a.FileSaveTriggerDependentFilesCnt == b.FileSaveTriggerDependentFilesCnt
				&& a.FileSaveTriggerDependencyPassesCnt == b.FileSaveTriggerDependencyPassesCnt
				&& a.ManualReparseCnt == b.ManualReparseCnt
				&& a.ManualReparse_ms == b.ManualReparse_ms
				&& a.ManualReparseFilesCnt == b.ManualReparseFilesCnt
				&& a.ManualReparseQueuedItemsCnt == b.ManualReparseQueuedItemsCnt
				&& a.BufferUpdateCnt == b.BufferUpdateCnt
				&& a.BufferUpdate_ms == b.BufferUpdate_ms
				&& a.BufferUpdateDependentFilesCnt == b.BufferUpdateDependentFilesCnt
				&& a.BufferUpdateDependencyPassesCnt == b.BufferUpdateDependencyPassesCnt
				&& a.FanoutRaisedCnt == b.FanoutRaisedCnt
				&& a.FanoutAnswerCnt == b.FanoutAnswerCnt
				&& a.FanoutAnswer_ms == b.FanoutAnswer_ms
				&& a.FanoutQueuedItemsCnt == b.FanoutQueuedItemsCnt
				&& a.AppliedFixesCnt == b.AppliedFixesCnt
				&& a.ApplyFixesCnt == b.ApplyFixesCnt
				&& a.EditorLinkProbesCnt == b.EditorLinkProbesCnt
				&& a.EditorLinkProbesUnchangedCnt == b.EditorLinkProbesUnchangedCnt
				&& a.EditorLinkFullRefetchCnt == b.EditorLinkFullRefetchCnt
				&& a.EditorLinkFetchesCnt == b.EditorLinkFetchesCnt
				&& a.EditorLinkFetchesUnchangedCnt == b.EditorLinkFetchesUnchangedCnt
				&& a.StartupScanKind == b.StartupScanKind
				&& a.StartupScanItems == b.StartupScanItems
				&& a.StartupScan_ms == b.StartupScan_ms
				&& a.StartupScanInProgress == b.StartupScanInProgress
				&& a.StartupScanHasResult == b.StartupScanHasResult
				&& a.StartupScanPartial == b.StartupScanPartial
				&& a.StartupScanSlotsBusy_ms == b.StartupScanSlotsBusy_ms
				&& a.StartupScanSlotsCap_ms == b.StartupScanSlotsCap_ms
				&& a.FirstScanItems == b.FirstScanItems
				&& a.FirstScan_ms == b.FirstScan_ms
				&& a.FirstScanAt == b.FirstScanAt
				&& a.FirstScanSlotsBusy_ms == b.FirstScanSlotsBusy_ms
				&& a.FirstScanSlotsCap_ms == b.FirstScanSlotsCap_ms
				&& a.QueueRunning == b.QueueRunning
				&& a.QueuePendingControl == b.QueuePendingControl
				&& a.QueuePendingTop == b.QueuePendingTop
				&& a.QueuePendingHigh == b.QueuePendingHigh
				&& a.QueuePendingNormal == b.QueuePendingNormal
				&& a.QueuePendingLow == b.QueuePendingLow;
		}

		/// <summary>
		/// Called only from the constructor, before the collection is bound. Rows are never
		/// removed, so the row set stays fixed for the life of the control.
		/// </summary>
		private void AddRow(string name, string description = null)
		{
			var item = new PWStatItem(name, description);
			// A repeated name would replace the index entry while the list keeps both rows, and
			// only the later row would ever receive values.
			_index[name] = item;
			_stats.Add(item);
		}

		/// <summary>A counter row: the session value, and the running total when there is one
		/// (null = no Total entry).</summary>
		private void SetRow(string name, long value, long? total = null)
		{
			// "N0" adds group separators in the current culture, so 1234567 becomes "1,234,567"
			// under en-US. A null total is passed through as null, which clears the Total cell.
			SetRow(name, value.ToString("N0"), total.HasValue ? total.Value.ToString("N0") : null);
		}

		private void SetRow(string name, string value, string total)
		{
			PWStatItem item;
			// Unknown names are ignored silently. This applies to ApplySnapshot and to callers of
			// SetStat alike.
			if (_index.TryGetValue(name, out item))
			{
				item.Value = value;
				item.Total = total;
			}
		}

		private static string FormatSessionStart(DateTime dt)
		{
			// The DateTime default stands for an unset time and is shown as "-".
			if (dt == default(DateTime)) return "-";
			// Shown exactly as received, without time-zone conversion, in a sortable 24-hour form.
			return dt.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>An elapsed time, at a resolution that fits it: a scan that ran for four
		/// minutes is "4m 05s" rather than "244,183 ms".</summary>
		internal static string FormatDuration(long ms)
		{
			// Worked examples: 850 gives "850 ms", and 12,345 gives "12.3 s". 125,900 becomes 125
			// whole seconds, which is "2m 05s". The seconds are truncated by integer division, not
			// rounded.
			if (ms < 1000) return ms + " ms";
			if (ms < 60 * 1000) return (ms / 1000.0).ToString("0.0") + " s";
			var totalSeconds = ms / 1000;
			return (totalSeconds / 60) + "m " + (totalSeconds % 60).ToString("00") + "s";
		}

		/// <summary>The first scan's line on the Stats tab: item count, duration, slot
		/// utilization and the date it was recorded.</summary>
		private static string FormatFirstScan(ReturnValue s)
		{
			// A count of zero or less means no first scan has been recorded, and the whole cell
			// shows "-".
			if (s.FirstScanItems <= 0) return "-";
			string when = null;
			DateTime utc;
			// FirstScanAt arrives as a string. RoundtripKind keeps a UTC marker in it, so
			// ToLocalTime converts correctly. If the string does not parse, the date is simply
			// left off.
			if (DateTime.TryParse(s.FirstScanAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out utc))
				when = utc.ToLocalTime().ToString("d MMM yyyy");

			// The utilization is part of the value, not a separate row.
			var util = Pct(s.FirstScanSlotsBusy_ms, s.FirstScanSlotsCap_ms, "0");
			// Worked example: 1,200 items, 125,900 ms, busy 75 over capacity 100 gives "1,200
			// item(s) in 2m 05s, 75% slots", followed by the local date when one was parsed.
			return string.Format("{0:N0} item(s) in {1}", s.FirstScanItems, FormatDuration(s.FirstScan_ms))
				+ (util == null ? "" : ", " + util + " slots")
				+ (when == null ? "" : ", " + when);
		}

		private static string Pct(long part, long whole, string fmt = "0.0")
		{
			// A whole of zero or less gives null, which callers show as a blank cell or "-".
			// Worked example: part 1 of whole 3 with "0.0" gives "33.3%".
			return whole <= 0 ? null : (100.0 * part / whole).ToString(fmt) + "%";
		}

		/// <summary>Megabytes, to one decimal, for a byte count.</summary>
		private static string Mb(long bytes)
		{
			// The divisor is 1024 × 1024, so these are binary megabytes.
			return (bytes / 1048576.0).ToString("N1") + " MB";
		}

		/// <summary>before/after as a multiple, guarded against an empty "after".</summary>
		private static string Ratio(long before, long after)
		{
			// The cast to double keeps the fraction: 100 before and 40 after gives "2.5x" instead
			// of an integer 2.
			return after <= 0 ? null : ((double)before / after).ToString("N1") + "x";
		}

		/// <summary>Average milliseconds per timed section, for a *_ms counter paired with its
		/// call count - works for tasks, queries, parses and walks alike. Null until something
		/// has been timed.</summary>
		private static string AvgMs(long totalMs, long count)
		{
			// Returns null while nothing has been counted, even if the ms total is nonzero.
			if (count <= 0) return null;
			var avg = (double)totalMs / count;
			// Averages of 1000 ms or more switch to seconds, so 1,500 shows "1.5 s avg" and 999
			// shows "999.0 ms avg".
			return avg >= 1000.0 ? (avg / 1000.0).ToString("N1") + " s avg" : avg.ToString("N1") + " ms avg";
		}

		private void UpdateStatusBar(ReturnValue result, string errorMsg)
		{
			// The reset handler also calls this with a null result and an error, so the guard
			// covers both callers.
			if (!_initialized) return;
			// An error takes precedence over a null result, so a failed call is reported as an
			// error rather than as "Server not running".
			if (errorMsg != null)
				txtStatsStatus.Text = string.Format("Error: {0}  |  Polls: {1}  |  Refreshes: {2}",
					errorMsg, _pollsReceived, _refreshesApplied);
			else if (result == null)
				txtStatsStatus.Text = string.Format("Server not running  |  Polls: {0}  |  Refreshes: {1}",
					_pollsReceived, _refreshesApplied);
			else
				txtStatsStatus.Text = string.Format("{0}  |  Polls: {1}  |  Refreshes: {2}",
					DateTime.Now.ToString("HH:mm:ss"), _pollsReceived, _refreshesApplied);
		}

		// ------------------------------------------------------------------
		//  Non-poller writes
		// ------------------------------------------------------------------

		/// <summary>Immediate value update from a non-poller, dispatcher-marshalled.
		/// <paramref name="total"/> sets the Total column; omitted, the Total is cleared.</summary>
		public void SetStat(string name, long value, long? total = null)
		{
			// Before the constructor finishes, the value is dropped rather than queued.
			if (!_initialized) return;
			// When called off the UI thread, the method reposts itself. The reposted call runs on
			// the dispatcher, passes CheckAccess and reaches SetRow.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => SetStat(name, value, total)));
				return;
			}
			// The value stays until the next poll whose snapshot differs from the baseline
			// rewrites the rows. A poll that matches the baseline leaves it in place.
			SetRow(name, value, total);
		}

		/// <summary>Zero every counter row and forget the last snapshot, dispatcher-marshalled.
		/// The next poll writes the server's values back over these.</summary>
		public void Reset()
		{
			// There is no _initialized check here, so Reset also works on rows created before the
			// end of the constructor.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(Reset));
				return;
			}
			// Dropping the baseline makes the next poll write every row, even if the server's
			// values have not changed since the last refresh.
			_lastSnapshot = null;
			_pollsReceived = 0;
			_refreshesApplied = 0;
			foreach (var st in _stats)
			{
				// Every row becomes "0", including text rows such as Session start and Startup
				// scan, until the next poll overwrites them.
				st.Value = "0";
				st.Total = null;
			}
		}

		// ------------------------------------------------------------------
		//  Toolbar handlers
		// ------------------------------------------------------------------

		private void BtnResetStats_Click(object sender, RoutedEventArgs e)
		{
			// Does nothing after close or before the constructor finishes. The server call runs on
			// a pool thread, like the poll.
			if (_shutdown || !_initialized) return;
			// IPC round-trip; running it on the dispatcher would freeze the tab UI.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				string errorMsg = null;
				try
				{
					// Returning here skips the post entirely. If the server is not running, the
					// rows are not reset and no message is shown.
					if (_shutdown || !PWServer_client.IsServerRunning()) return;
					var ret = PWServer_client.ResetStatsSession();
					// A null reply or a reply with ok false becomes an error message. When the
					// reply carries no error text, "no reply" is used instead.
					if (ret == null || !ret.ok) errorMsg = ret != null ? ret.error ?? "no reply" : "no reply";
				}
				catch (Exception ex) { errorMsg = ex.Message; }

				if (_shutdown) return;
				// Posted at the default priority, unlike the poll's Background priority.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (_shutdown || !_initialized) return;
					// On success the rows are cleared locally, and the next poll writes the
					// server's reset values over them. On failure only the status bar changes and
					// the rows keep their values.
					if (errorMsg != null) UpdateStatusBar(null, errorMsg);
					else Reset();
				}));
			});
		}

		// ------------------------------------------------------------------
		//  Context menu (copy helpers; column header menu via PWColumnManager)
		// ------------------------------------------------------------------

		private void StatsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// One ListView, two right-click targets: a header routes to the column menu,
			// rows keep Copy / Copy All.
			DependencyObject src = e.OriginalSource as DependencyObject;
			// Walks up the visual tree from the clicked element until it finds a header or a row.
			// A click on neither, such as the empty area below the rows, ends with null and falls
			// through to the row menu.
			while (src != null && !(src is GridViewColumnHeader) && !(src is ListViewItem))
				src = System.Windows.Media.VisualTreeHelper.GetParent(src);
			if (src is GridViewColumnHeader)
			{
				// The header menu is handled by the column manager, and the Copy item is left
				// unchanged.
				_columns.OnHeaderContextMenuOpening(statsListView, e);
				return;
			}

			// Only Copy depends on the selection. Copy All stays enabled even when nothing is
			// selected.
			miStatsCopy.IsEnabled = statsListView.SelectedItems.Count > 0;
		}

		private void MiStatsCopy_Click(object sender, RoutedEventArgs e)
		{
			var sb = new StringBuilder();
			// Each selected row becomes one tab-separated line.
			foreach (var item in statsListView.SelectedItems.Cast<PWStatItem>())
				AppendStatLine(sb, item);
			// An empty selection produces no text, and the clipboard is not touched.
			if (sb.Length > 0) TrySetClipboard(sb.ToString());
		}

		private void MiStatsCopyAll_Click(object sender, RoutedEventArgs e)
		{
			var sb = new StringBuilder();
			// Every row in display order, including rows that are still blank.
			foreach (var item in _stats)
				AppendStatLine(sb, item);
			if (sb.Length > 0) TrySetClipboard(sb.ToString());
		}

		private static void TrySetClipboard(string text)
		{
			// WPF Clipboard (OLE) is occasionally refused by another app holding it.
			const int maxAttempts = 5;
			// A full failure makes five attempts with four 100 ms sleeps between them. Because
			// this runs from click handlers, that blocks the UI thread for about 400 ms.
			var sleep = TimeSpan.FromMilliseconds(100);
			for (int attempt = 0; attempt < maxAttempts; attempt++)
			{
				try
				{
					// A success returns at once, so the later attempts are not made.
					Clipboard.SetText(text);
					return;
				}
				catch (System.Runtime.InteropServices.ExternalException ex)
				{
					Trace.TraceWarning(
						"[PWStatsControl] Clipboard.SetText failed (attempt {0}): {1}",
						attempt + 1,
						ex.Message);
					// No sleep follows the final attempt.
					if (attempt < maxAttempts - 1) Thread.Sleep(sleep);
				}
			}

			// A final failure is only traced, and the user gets no message.
			Trace.TraceWarning(
				"[PWStatsControl] Clipboard.SetText failed after {0} attempts - giving up.",
				maxAttempts);
		}

		private static void AppendStatLine(StringBuilder sb, PWStatItem item)
		{
			// The Name keeps its leading spaces, so the pasted text shows the same nesting as the
			// list.
			sb.Append(item.Name);
			sb.Append('\t');
			sb.Append(item.Value);
			sb.Append('\t');
			// A null Total appends nothing, so such a line ends with a tab.
			sb.Append(item.Total);
			sb.AppendLine();
		}
	}
}
