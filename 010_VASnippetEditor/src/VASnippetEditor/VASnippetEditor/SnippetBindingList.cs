/*
 * Extends a binding list of snippets with sorting and batched updates. ApplySortCore sorts the
 * underlying list in place using the chosen property descriptor, then raises a single Reset
 * notification. Compare applies the sort direction to DoCompare, which orders nulls first.
 * BeginUpdate and EndUpdate, or the token from IDisposableUpdate, silence change events during
 * bulk edits and resync listeners afterwards. DetachCollectionView unhooks the default WPF
 * collection view from this list through reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;
using System.Reflection;
using VaWPFTheming;

namespace VASnippetEditor
{
    class SnippetBindingList : BindingList<Snippet>
    {
        public SnippetBindingList() : base() { }

        /// <summary>
        /// Returning true lets callers use ApplySort on this list.
        /// </summary>
        protected override bool SupportsSortingCore { get { return true; } }

        bool m_is_sorted;
        protected override bool IsSortedCore { get { return m_is_sorted; } }

        ListSortDirection m_sort_dir;
        protected override ListSortDirection SortDirectionCore { get { return m_sort_dir; } }

        PropertyDescriptor m_sort_prop;
        protected override PropertyDescriptor SortPropertyCore { get { return m_sort_prop; } }

        /// <summary>
        /// Clears the sort descriptor and direction but leaves the items in their current order.
        /// </summary>
        protected override void RemoveSortCore()
        {
            m_sort_dir=ListSortDirection.Ascending;
            m_sort_prop=null;
        }

        /// <summary>
        /// MS in their infinite wisdom made the underlying list for this class
        /// private, so after detaching, you still get member modification
        /// notifications, even though you have destroyed the underlying list.
        /// Either way, the only access possible to pertinent members is through
        /// reflection, but it is possible.
        /// </summary>
        internal void DetachCollectionView()
        {
            // The default view is the one WPF shares for this list, so detaching it affects every
            // binding that uses it.
            var view=CollectionViewSource.GetDefaultView(this);
            if(view!=null)
            {
                var view_type=view.GetType();
                // A public DetachFromSourceCollection on the view type is preferred; the
                // reflection path below is used only when it is absent.
                var detach_method=view.GetType().GetMethod("DetachFromSourceCollection");
                if(detach_method!=null)
                    detach_method.Invoke(view,null);
                else
                {
                    // a roll-your-own DetachFromSourceCollection emulation
                    // (these objects only unsubscribe, they don't actually set the "_sourceCollection" member to null)
                    EventHelper.RemoveEventHandler(this,"ListChanged");
                    // The fields are not public, so NonPublic is needed for GetField to find them.
                    var flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
                    // "ListCollectionView" contains internal member "_internalList"
                    var intlist=view_type.GetField("_internalList",flags);
                    // Each field is cleared only if it still refers to this list, so a view bound
                    // to a different source stays as it is.
                    if(intlist!=null&&intlist.GetValue(view)==this)
                        intlist.SetValue(view,null); // cut the list loose
                    // "CollectionView" / "BindingListCollectionView" contains internal member "_sourceCollection"
                    view_type=view_type.BaseType;
                    if(view_type!=null)
                    {
                        var sourceList=view_type.GetField("_sourceCollection",flags);
                        if(sourceList!=null&&sourceList.GetValue(view)==this)
                            sourceList.SetValue(view,null); // cut the list loose
                    }
                }
            }
        }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            m_sort_prop=prop;
            m_sort_dir=direction;

            // Items is declared as an IList, and only List provides Sort; otherwise the method
            // returns after storing the descriptor and direction, without marking the list sorted.
            var items=Items as List<Snippet>;
            if(items==null)
                return;
            items.Sort(Compare);
            m_is_sorted=true;
            // A Reset with index -1 makes bound views reload the whole list once instead of
            // reacting to each move.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset,-1));
        }

        int Compare(Snippet lhs,Snippet rhs)
        {
            var result=DoCompare(lhs,rhs);
            // invert if descending
            if(m_sort_dir==ListSortDirection.Descending)
                result=-result;

            return result;
        }

        int DoCompare(Snippet lhs,Snippet rhs)
        {
            // Null snippets and null property values sort before non-null ones; two nulls are
            // equal. For example, values (null, "b", "a") sort ascending to (null, "a", "b").
            var lhsv=lhs==null ? null : m_sort_prop.GetValue(lhs);
            var rhsv=rhs==null ? null : m_sort_prop.GetValue(rhs);
            if(lhsv==null)
            {
                if(rhsv!=null)
                    return -1;
                return 0;
            }
            if(rhsv==null)
                return 1;

            // IComparable values decide for themselves; otherwise equal objects give 0 and unequal
            // ones fall back to comparing their ToString text.
            if(lhsv is IComparable)
                return ( (IComparable)lhsv ).CompareTo(rhsv);
            if(lhsv.Equals(rhsv))
                return 0;
            else
            {
                return lhsv.ToString().CompareTo(rhsv.ToString());
            }
        }

        public IDisposable IDisposableUpdate()
        {
            return new DispUpdate(this);
        }
        /// <summary>
        /// Enables edit, add and remove and stops ListChanged, so a batch of changes sends no
        /// per-item notifications.
        /// </summary>
        public void BeginUpdate()
        {
            AllowEdit=true;
            AllowNew=true;
            AllowRemove=true;
            RaiseListChangedEvents=false;
        }
        public void EndUpdate()
        {
            RaiseListChangedEvents=true;
            // Events are turned back on before ResetBindings, so its single Reset reaches
            // listeners and they resync after the batch.
            ResetBindings();
        }
        /// <summary>
        /// Calls BeginUpdate when constructed and EndUpdate on Dispose, so a using block brackets
        /// one batch.
        /// </summary>
        class DispUpdate:IDisposable
        {
            SnippetBindingList m_list;

            public DispUpdate(SnippetBindingList list)
            {
                list.BeginUpdate();
                m_list=list;
            }
            public void Dispose()
            {
                m_list.EndUpdate();
                m_list=null;
            }
        }
    }
}
