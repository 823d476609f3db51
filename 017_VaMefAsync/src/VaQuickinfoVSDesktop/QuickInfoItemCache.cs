/*
 * Holds a tooltip factory tied to a tracked text span, set through SetCache, and turns it into a
 * QuickInfoItem on request. GetQuickInfoItemAsync2 answers only within 250 ms of the last non-null
 * SetCache, and only for a point in the same buffer that lies inside or on the edge of the span.
 * It then runs the factory on the main thread, and any exception yields null.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	internal class QuickInfoItemCache
	{
		public async System.Threading.Tasks.Task<QuickInfoItem> GetQuickInfoItemAsync2(SnapshotPoint? triggerPoint)
		{
			try
			{
				if (triggerPoint == null)
					return null;

				lock (cache_lock_)
				{
					if (cache_factory_ == null || !cache_stopwatch_.IsRunning || cache_stopwatch_.ElapsedMilliseconds > 250 ||
						cache_span_?.TextBuffer != triggerPoint.Value.Snapshot.TextBuffer || 
						!cache_span_.GetSpan(triggerPoint.Value.Snapshot).IntersectsWith(new Span(triggerPoint.Value.Position, 0)))
					{
						return null;
					}
				}

				// The lock is taken again after the switch because SetCache may have replaced or
				// cleared the factory meanwhile, hence the null-conditional call.
				await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

				lock (cache_lock_)
				{
					object toolTip = cache_factory_?.Invoke();
					if (toolTip != null)
						return new QuickInfoItem(cache_span_, toolTip);
				}
			}
			catch
			{ }
			return null;
		}

		protected void SetCache(ITrackingSpan span, Func<object> factory)
		{
			lock (cache_lock_)
			{
				cache_factory_ = factory;
				cache_span_ = span;
				// A stopped stopwatch makes the IsRunning check reject every lookup until a new
				// factory is set.
				if (cache_factory_ == null)
					cache_stopwatch_.Stop();
				else
					cache_stopwatch_.Restart();
			}
		}
		private readonly System.Diagnostics.Stopwatch cache_stopwatch_ = new System.Diagnostics.Stopwatch();
		private readonly object cache_lock_ = new object();
		private Func<object> cache_factory_;
		private ITrackingSpan cache_span_;
	}
}
