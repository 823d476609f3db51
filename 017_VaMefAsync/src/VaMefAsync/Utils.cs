/*
 * Extension helpers for a find-references tree and its WPF view: selection and index shortcuts,
 * sibling navigation that skips filtered-out items, subtree counting, visual-tree search, color
 * conversion, sorted insertion and main-thread dispatch. Most tree queries are built on the lazy
 * depth-first sequences Descendants and ReverseDescendants, so range and nearest-visible lookups
 * walk the tree only as far as they are enumerated. VisitTree is the separate callback-based walk
 * that ForEachItem and ForEachItemWithDepth wrap. The class keeps no state.
 */
namespace DradaVia.VisualAssist
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using Microsoft.VisualStudio.Shell;
	using System.Windows.Media;

	internal static class Utils
	{
		public static FindReferenceTreeItem SelectedOrNull(this FindReferenceTreeItem A_0)
		{
			// Returns the item only when it is non-null and selected, so callers can chain with ?.
			// or ??.
			return A_0?.IsSelected == true ? A_0 : null;
		}

		public static int? ToNullableIndex(this int A_0)
		{
			// Only -1 becomes null; any other value, including other negatives, passes through
			// unchanged.
			return A_0 == -1 ? (int?)null : A_0;
		}

		public static T ElementAtIndexOrDefault<T>(this IEnumerable<T> A_0, int? A_1)
		{
			// A null index maps to -1, which ElementAtOrDefault treats as out of range, so a -1
			// from ToNullableIndex ends up as default(T).
			return A_0.ElementAtOrDefault(A_1 ?? -1);
		}

		public static FindReferenceTreeItem NextVisibleSibling(this FindReferenceTreeItem A_0)
		{
			// The starting item itself is never returned; the loop steps past filtered-out
			// siblings and yields null if it runs off the end or the input is null.
			for (A_0 = A_0?.NextSiblingItem; A_0?.IsFilteredOut == true; A_0 = A_0.NextSiblingItem)
			{ }
			return A_0;
		}

		public static FindReferenceTreeItem PrevVisibleSibling(this FindReferenceTreeItem A_0)
		{
			for (A_0 = A_0?.PrevSiblingItem; A_0?.IsFilteredOut == true; A_0 = A_0.PrevSiblingItem)
			{ }
			return A_0;
		}

		public static Border FindBorder(this TreeViewItem A_0)
		{
			if (A_0 == null)
				return null;

			// Depth 2 limits the search to the item, its visual children and their children,
			// returning the first Border in depth-first order.
			return A_0.FindVisualChild<Border>(null, 2);
		}

		// computes (node_count, filtered_out_node_count) of the item's subtree
		public static Tuple<int, int> CountItems(this IChildren<FindReferenceTreeItem> A_0)
		{
			if (A_0.Children == null || A_0.Children.Count == 0)
				return Tuple.Create(0, 0);

			var nodeCount = 0;
			var filteredOutCount = 0;

			foreach (var child in A_0.Children)
			{
				// Non-counted children add only what their own subtree returns.
				if (child.IsCounted)
				{
					// a counted child: take the parent's totals and stop
					nodeCount += child.Parent?.Children?.Count ?? 0;
					filteredOutCount += child.Parent?.FilteredOutChildrenCount ?? 0;
					break;
				}

				var (childCount, childFilteredOutCount) = child.CountItems();

				nodeCount += childCount;
				filteredOutCount += childFilteredOutCount;
			}

			return Tuple.Create(nodeCount, filteredOutCount);
		}

		public static void RunOnMainThread(Action A_0)
		{
			// Run blocks the calling thread until the action has finished on the main thread, and
			// exceptions from the action surface here.
			ThreadHelper.JoinableTaskFactory.Run(async delegate
				{
					await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
					A_0.Invoke();
				});
		}

		// Converts a Color to its ARGB integer representation.
		public static uint ToArgbValue(this System.Windows.Media.Color A_0)
		{
			const int shl = 24;
			uint alpha = (uint)A_0.A << shl;
			uint red = (uint)A_0.R << 16;
			// shl/3 is 8, so for A=255, R=1, G=2, B=3 the result is 0xFF010203.
			uint green = (uint)A_0.G << shl/3;
			uint blue = A_0.B;
			return alpha | red | green | blue;
		}

		// Traverses the visual tree looking for a child control of the specified type. stops at A_2 levels.
		public static T FindVisualChild<T>(this DependencyObject A_0, string A_1 = null, int A_2 = int.MaxValue) where T : FrameworkElement
		{
			if (A_0 == null)
				return null;

			var parent = A_0 as T;
			if (parent != null && (A_1 == null || parent.Name == A_1))
				return parent;

			// A_2 counts the remaining levels: with 2, the node is checked at 0, its children at 1
			// and its grandchildren at 2, and the grandchildren's children are not searched.
			if (A_2 <= 0)
				return null;

			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(A_0); i++)
			{
				parent = FindVisualChild<T>(VisualTreeHelper.GetChild(A_0, i), A_1, A_2 - 1);
				if (parent != null)
					return parent;
			}

			return null;
		}

		public delegate void VisitItemsPred<T, S>(T item, int level, ref S context);

		/// <summary>
		/// Levels start at 1, so the sign of level is never ambiguous: a leaf (null Children) gets
		/// one call with a positive level, while a node with a non-null Children list gets two
		/// calls, an opening and a closing one, which differ only in sign.
		/// </summary>
		public static void VisitTree<T, S>(this IChildren<T> node, VisitItemsPred<T, S> preVisit, ref S context, int level = 1, bool preVisitOpenParent = true) where T : IChildren<T>
		{
			if (node.Children == null)
				return;

			foreach (var child in node.Children)
			{
				if (child.Children == null)
					preVisit(child, level, ref context);
				else
				{
					preVisit(child, preVisitOpenParent ? level : -level, ref context);

					// An empty but non-null Children list still gets both the opening and the
					// closing call, with nothing visited between them.
					if ((child.Children?.Count ?? 0) > 0)
						VisitTree(child, preVisit, ref context, level + 1, preVisitOpenParent);

					preVisit(child, preVisitOpenParent ? -level : level, ref context);
				}
			}
		}

		public static void ForEachItem<T>(this IChildren<T> node, Action<T> visit, bool preVisitOpenParent = true) where T : IChildren<T>
		{
			var context = 0;
			// Only non-negative levels reach visit, so parents come before their children when
			// preVisitOpenParent is true and after them when it is false.
			node.VisitTree((T item, int level, ref int __) => { if (level >= 0) visit(item); }, ref context, preVisitOpenParent: preVisitOpenParent);
		}

		public static void ForEachItemWithDepth<T>(this IChildren<T> node, Action<T, int> visit, bool preVisitOpenParent = true) where T : IChildren<T>
		{
			var context = 0;
			node.VisitTree((T item, int level, ref int __) => visit(item, level), ref context, preVisitOpenParent: preVisitOpenParent);
		}

		public static IEnumerable<T> Descendants<T>(this IChildren<T> node) where T : IChildren<T>
		{
			if (node.Children == null)
				yield break;

			foreach (var child in node.Children)
			{
				// Pre-order: each node is yielded before its subtree.
				yield return child;

				foreach (var d in child.Descendants())
					yield return d;
			}
		}

		public static IEnumerable<T> ReverseDescendants<T>(this IChildren<T> node) where T : IChildren<T>
		{
			if (node.Children == null)
				yield break;

			// Yields the exact reverse of Descendants: for children a(x) and b it produces b, x,
			// a.
			for (var i = node.Children.Count - 1; i >= 0; i--)
			{
				var child = node.Children[i];

				if (child.Children == null)
					yield return child;
				else
				{
					foreach (var d in child.ReverseDescendants())
						yield return d;
					yield return child;
				}
			}
		}

		public static IEnumerable<T> DescendantsAfter<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			// Uses Equals; if otherNode is absent the result is empty.
			return node.Descendants().SkipWhile(n => !n.Equals(otherNode)).Skip(1);
		}

		public static IEnumerable<T> DescendantsBefore<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.Descendants().TakeWhile(n => !n.Equals(otherNode));
		}

		public static IEnumerable<T> AllDescendantsExcept<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			// Wraps around otherNode: with order a, b, c, d and otherNode c this yields d, a, b.
			// If otherNode is absent, DescendantsBefore returns everything, so the whole tree
			// comes back.
			return node.DescendantsAfter(otherNode).Concat(node.DescendantsBefore(otherNode));
		}

		// "reversed" iterators
		public static IEnumerable<T> ReverseDescendantsAfter<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.ReverseDescendants().SkipWhile(n => !n.Equals(otherNode)).Skip(1);
		}

		public static IEnumerable<T> ReverseDescendantsBefore<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.ReverseDescendants().TakeWhile(n => !n.Equals(otherNode));
		}

		public static IEnumerable<T> ReverseAllDescendantsExcept<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.ReverseDescendantsAfter(otherNode).Concat(node.ReverseDescendantsBefore(otherNode));
		}

		public static IEnumerable<T> VisibleDescendants<T>(this IChildren<T> node) where T : IChildren<T>
		{
			return node.Descendants().Where(n => !n.IsFilteredOut);
		}

		public static IEnumerable<T> VisibleDescendantsAfter<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.DescendantsAfter(otherNode).Where(n => !n.IsFilteredOut);
		}

		public static IEnumerable<T> VisibleDescendantsBefore<T>(this IChildren<T> node, T otherNode) where T : IChildren<T>
		{
			return node.DescendantsBefore(otherNode).Where(n => !n.IsFilteredOut);
		}

		public static T FindNearestVisible<T>(this IChildren<T> node, T otherNode, bool includeSelf = true) where T : class, IChildren<T>
		{
			if (otherNode == null)
				return null;

			// Preceding items are reversed so the closest one before otherNode is tried first, and
			// following items only after all preceding ones. If otherNode is absent, this finds
			// the last visible descendant.
			return includeSelf && !otherNode.IsFilteredOut
				? otherNode
				: node.DescendantsBefore(otherNode).Reverse().ConcatSequences(node.DescendantsAfter(otherNode)).Where(n => !n.IsFilteredOut).FirstOrDefault();
		}

		public static IEnumerable<T> ConcatSequences<T>(this IEnumerable<T> e1, IEnumerable<T> e2)
		{
			foreach (var v in e1)
				yield return v;

			foreach (var v in e2)
				yield return v;
		}

		public static void InsertSorted<T>(this List<T> A_0, T A_1) where T : IComparable<T>
		{
			// BinarySearch needs the list already sorted by the same ordering; a miss returns the
			// complement of the insertion point, and a hit inserts at the matching index.
			var index = A_0.BinarySearch(A_1);
			if (index < 0)
				index = ~index;
			A_0.Insert(index, A_1);
		}

		public static void InsertSortedByFirst<T, U>(this List<Tuple<T, U>> A_0, Tuple<T, U> A_1) where T : IComparable<T>
		{
			// Only Item1 decides the position; Item2 is ignored when comparing.
			var index = A_0.BinarySearch(A_1, new TupleFirstItemComparer<T, U>());
			if (index < 0)
				index = ~index;
			A_0.Insert(index, A_1);
		}

		public static System.Windows.Media.Color ToWpfColor(this System.Drawing.Color A_0)
		{
			return System.Windows.Media.Color.FromArgb(A_0.A, A_0.R, A_0.G, A_0.B);
		}

		internal class TupleFirstItemComparer<T, U> : IComparer<Tuple<T, U>> where T : IComparable<T>
		{
			public int Compare(Tuple<T, U> x, Tuple<T, U> y)
			{
				return x.Item1.CompareTo(y.Item1);
			}
		}
	}
}
