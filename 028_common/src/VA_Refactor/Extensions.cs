/*
 * Provides extension helpers for a tree of find-reference items and its WPF view. The helpers step
 * between siblings while skipping filtered-out items, search the visual tree to a bounded depth,
 * enumerate IChildren trees in pre-order or reversed order along with slices before and after a
 * given item, and insert into sorted lists. VisitTree is the core recursive walker, and
 * ForEachDescendant and ForEachDescendantWithDepth wrap it with an unused ref counter.
 * FindNextVisible builds on DescendantsBefore, DescendantsAfter and ConcatEnumerables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using static DradaVia.VisualAssist.AssistExtensions;

namespace DradaVia.VisualAssist
{
    static class AssistExtensions
	{
		public static FindReferenceTreeItem IfSelected(this FindReferenceTreeItem item) => item?.IsSelected == true ? item : null;
		/// <summary>
		/// Only -1 maps to null, matching the not-found result of IndexOf-style calls; any other
		/// value, negative or not, passes through unchanged.
		/// </summary>
		public static int? ToNullableIndex(this int num) => num != -1 ? num : (int?)null;
		/// <summary>
		/// A null index becomes -1, which ElementAtOrDefault treats as out of range, so the result
		/// is default(TSource).
		/// </summary>
		public static TSource ElementAtIndexOrDefault<TSource>(this IEnumerable<TSource> source, int? index) => source.ElementAtOrDefault(index ?? -1);
		public static FindReferenceTreeItem NextUnfilteredSibling(this FindReferenceTreeItem item)
		{
			// The do-while starts at the next sibling rather than the item itself. It returns null
			// when the input is null or the siblings run out.
			do
				item = item?.NextSiblingItem;
			while (item?.IsFilteredOut == true);
			return item;
		}
		public static FindReferenceTreeItem PrevUnfilteredSibling(this FindReferenceTreeItem item)
		{
			do
				item = item?.PrevSiblingItem;
			while (item?.IsFilteredOut == true);
			return item;
		}
		public static Border FindBorder(this TreeViewItem x)
		{
			// A depth limit of 2 checks the item and at most two levels of visual children. It
			// returns the first Border found depth-first.
			return x?.FindVisualChild<Border>(null, 2);
		}

		public delegate void TreeVisitor<T, U>(T parent, int level, ref U param);
		public static void RunOnMainThread(Action f)
		{
			async Task invoker()
			{
				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
				f();
			}

			// Run blocks the calling thread until f has finished on the UI thread, and exceptions
			// from f surface here.
			ThreadHelper.JoinableTaskFactory.Run(invoker);
		}
		public static uint ToArgb(this Color color)
		{
			// Packs the channels as 0xAARRGGBB; for example, A=255, R=1, G=2, B=3 gives
			// 0xFF010203.
			return (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;
		}
		public static T FindVisualChild<T>(this DependencyObject obj, string name = null, int levels = int.MaxValue) where T : FrameworkElement
		{
			if (obj == null)
				return null;
			// The node itself is tested before the depth check, so levels = 0 can still match obj.
			if (obj is T child && (name == null || child.Name == name))
				return child;

			if (levels <= 0)
				return null;

			// The search is depth-first in child index order, and the first match in any branch
			// wins.
			for (int i = 0, count = VisualTreeHelper.GetChildrenCount(obj); i < count; i++)
				if (FindVisualChild<T>(VisualTreeHelper.GetChild(obj, i), name, levels - 1) is { } descendant)
					return descendant;
			return null;
		}
		// level starts at 1 to prevent negative values going to level 0, allowing us to function as an IsValid type argument, if we wish.
		public static void VisitTree<T, U>(this IChildren<T> items, TreeVisitor<T, U> func, ref U param, int level = 1, bool forward = true) where T : IChildren<T>
		{
			if (items.Children == null)
				return;
			foreach (var item in items.Children)
			{
				if (item.Children == null)
					func(item, level, ref param);
				else
				{
					// A node whose Children is non-null gets two calls: one on entry and one on
					// exit, with opposite level signs. forward decides which call is positive.
					// Leaves get a single positive call. For A containing B, a forward walk calls
					// A(1), B(2), A(-1).
					func(item, forward ? level : -level, ref param);
					// An empty Children list skips the recursion but still gets both the entry and
					// exit calls.
					if (item.Children?.Count > 0)
						VisitTree<T, U>(item, func, ref param, level + 1, forward);
					func(item, forward ? -level : level, ref param);
				}
			}
		}
		public static void ForEachDescendant<T>(this IChildren<T> items, Action<T> func, bool forward = true) where T : IChildren<T>
		{
			int counter = 0;
			// Keeping only non-negative levels reports each node once. Forward gives pre-order;
			// backward reports containers after their descendants.
			VisitTree(items, (T parent, int level, ref int param) => { if (level >= 0) func(parent); }, ref counter, 1, forward);
		}
		public static void ForEachDescendantWithDepth<T>(this IChildren<T> items, Action<T, int> func, bool forward = true) where T : IChildren<T>
		{
			int counter = 0;
			// Containers arrive twice here, once with +depth and once with -depth.
			VisitTree(items, (T parent, int level, ref int param) => func(parent, level), ref counter, 1, forward);
		}
		public static IEnumerable<T> Descendants<T>(this IChildren<T> obj) where T : IChildren<T>
		{
			// Pre-order traversal. The top-level Children must be non-null, while a nested null
			// Children is skipped.
			foreach (var child in obj.Children)
			{
				yield return child;
				if (child.Children != null)
					foreach (var descendant in Descendants<T>(child))
						yield return descendant;
			}
		}
		public static IEnumerable<T> DescendantsPostOrder<T>(this IChildren<T> obj) where T : IChildren<T>
		{
			// Children are taken last to first, and each child is yielded after its descendants.
			// This is exactly reversed pre-order: A{A1,A2},B yields B, A2, A1, A.
			for (int i = obj.Children.Count - 1; i >= 0; i--)
			{
				var child = obj.Children[i];
				if (child.Children != null)
					foreach (var descendant in DescendantsPostOrder<T>(child))
						yield return descendant;
				yield return child;
			}
		}
		/// <summary>
		/// If sibling is absent, SkipWhile consumes everything, so this yields nothing;
		/// DescendantsBefore then yields the whole tree.
		/// </summary>
		public static IEnumerable<T> DescendantsAfter<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			 obj.Descendants().SkipWhile(x => !x.Equals(sibling)).Skip(1);
		public static IEnumerable<T> DescendantsBefore<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			obj.Descendants().TakeWhile(x => !x.Equals(sibling));
		/// <summary>
		/// Wraps around the sibling and excludes it: for pre-order A,B,C,D with sibling C, the
		/// result is D,A,B.
		/// </summary>
		public static IEnumerable<T> OtherDescendants<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			 obj.DescendantsAfter(sibling).Concat(obj.DescendantsBefore(sibling));
		public static IEnumerable<T> PostOrderAfter<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			 obj.DescendantsPostOrder().SkipWhile(x => !x.Equals(sibling)).Skip(1);
		public static IEnumerable<T> PostOrderBefore<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			obj.DescendantsPostOrder().TakeWhile(x => !x.Equals(sibling));
		public static IEnumerable<T> OtherPostOrderDescendants<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> =>
			 obj.PostOrderAfter(sibling).Concat(obj.PostOrderBefore(sibling));

		public static IEnumerable<T> UnfilteredDescendants<T>(this IChildren<T> obj) where T : IChildren<T> => obj.Descendants().Where(x => !x.IsFilteredOut);
		public static IEnumerable<T> UnfilteredAfter<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> => obj.DescendantsAfter(sibling).Where(x => !x.IsFilteredOut);
		public static IEnumerable<T> UnfilteredBefore<T>(this IChildren<T> obj, T sibling) where T : IChildren<T> => obj.DescendantsBefore(sibling).Where(x => !x.IsFilteredOut);

		public static T FindNextVisible<T>(this IChildren<T> obj, T sibling, bool removeSkipped = true)
			where T : class, IChildren<T>
		{
			if (sibling == null)
				return null;
			// A visible sibling is returned as-is when removeSkipped is true. Otherwise the before
			// and after lists are interleaved from the tree start: before A,B and after D,E give
			// A,D,B,E. The first visible item in that order wins.
			return removeSkipped && !sibling.IsFilteredOut ? sibling : obj.DescendantsBefore(sibling).ConcatEnumerables(obj.DescendantsAfter(sibling)).Where(x => !x.IsFilteredOut).FirstOrDefault();
		}
		public static IEnumerable<T> ConcatEnumerables<T>(this IEnumerable<T> series1, IEnumerable<T> series2)
		{
			using (var first = series1.GetEnumerator())
			using (var second = series2.GetEnumerator())
			{
				bool hasFirst = true, hasSecond = true;
				while (hasFirst || hasSecond)
				{
					// The hasFirst short-circuit stops MoveNext from being called after the end.
					// Once one sequence ends, the rest of the other follows.
					if (hasFirst && (hasFirst = first.MoveNext()))
						yield return first.Current;
					if (hasSecond && (hasSecond = second.MoveNext()))
						yield return second.Current;
				}
			}
		}

		/// <summary>
		/// Returns (total, filteredOut) summed over subtrees. At the first IsCounted child, it
		/// takes that child's Parent counts and skips the remaining siblings.
		/// </summary>
		public static Tuple<int, int> CountVisibleItems(this IChildren<FindReferenceTreeItem> parent)
		{
			if (parent.Children == null || parent.Children.Count == 0)
				return Tuple.Create(0, 0);

			int total = 0;
			int filteredOut = 0;
			foreach (var child in parent.Children)
			{
				if (child.IsCounted)
				{
					total += child.Parent?.Children?.Count ?? 0;
					filteredOut += child.Parent?.FilteredOutChildrenCount ?? 0;

					break;
				}

				var (childTotal, childFilteredOut) = child.CountVisibleItems();

				total += childTotal;
				filteredOut += childFilteredOut;
			}

			return Tuple.Create(total, filteredOut);
		}

		public static void InsertSorted<T>(this List<T> list, T item) where T : IComparable<T>
		{
			// BinarySearch returns the complement of the insertion point when the item is not
			// found; ~(-3) gives 2. The list must already be sorted.
			var index = list.BinarySearch(item);
			if (index < 0)
				index = ~index;
			list.Insert(index, item);
		}

		public static void InsertSortedByItem1<TKeySource, TItem>(this List<Tuple<TKeySource, TItem>> list, Tuple<TKeySource, TItem> item) where TKeySource : IComparable<TKeySource>
		{
			// Ordering is by Item1 alone, so tuples with equal keys land beside an arbitrary
			// match.
			var index = list.BinarySearch(item, new Item1Comparer<TKeySource, TItem>());
			if (index < 0)
				index = ~index;
			list.Insert(index, item);
		}

		/// <summary>
		/// Compares tuples by their first item
		/// </summary>
		internal class Item1Comparer<TKeySource, T1> : IComparer<Tuple<TKeySource, T1>> where TKeySource : IComparable<TKeySource>
		{
			public int Compare(Tuple<TKeySource, T1> x, Tuple<TKeySource, T1> y)
			{
				return x.Item1.CompareTo(y.Item1);
			}
		}

		public static Color ToMediaColor(this System.Drawing.Color color)
		{
			return Color.FromArgb(color.A, color.R, color.G, color.B);
		}
	}
}
